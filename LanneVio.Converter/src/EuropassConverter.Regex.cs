using System.Text.RegularExpressions;

namespace LanneVio.Converter;

public partial class EuropassConverter
{
    private static partial Regex IsoDateRegex() => GeneratedRegexAttribute.Get(typeof(EuropassConverter), nameof(IsoDateRegex));
}
