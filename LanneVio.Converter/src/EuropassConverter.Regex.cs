using System.Text.RegularExpressions;

namespace LanneVio.Converter;

public partial class EuropassConverter
{
    private static partial Regex MyRegex() => GeneratedRegexAttribute.Get(typeof(EuropassConverter), nameof(MyRegex));
}
