using System.Text.RegularExpressions;

namespace LanneVio.Converter;

public static partial class LinkedinCVConverter
{
    private static partial Regex MyRegex() => GeneratedRegexAttribute.Get(typeof(LinkedinCVConverter), nameof(MyRegex));

    private static partial Regex MyRegex1() => GeneratedRegexAttribute.Get(typeof(LinkedinCVConverter), nameof(MyRegex1));
}
