using System.Text.RegularExpressions;

namespace LanneVio.Converter;

public static partial class LinkedinCVConverter
{
    private static partial Regex NonAlphanumericRegex() => GeneratedRegexAttribute.Get(typeof(LinkedinCVConverter), nameof(NonAlphanumericRegex));

    private static partial Regex YearOnlyRegex() => GeneratedRegexAttribute.Get(typeof(LinkedinCVConverter), nameof(YearOnlyRegex));
}
