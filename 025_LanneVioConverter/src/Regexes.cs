using System;
using System.Text.RegularExpressions;

namespace LanneVio.Converter;

internal partial class Regexes
{
    /// <summary>
    /// Matches a field holding only four digits with optional surrounding whitespace, capturing the
    /// year, e.g. " 2019 " gives "2019".
    /// </summary>
    [GeneratedRegex("^\\s*(\\d{4})\\s*$", RegexOptions.Compiled)]
    public static partial Regex YearOnlyRegex();
}
