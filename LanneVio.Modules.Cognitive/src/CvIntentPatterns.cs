using System.Text.RegularExpressions;

namespace LanneVio.Modules.Cognitive;

/// <summary>
/// Source-generated intent regexes — zero runtime interpretation, zero per-call Regex allocation.
/// </summary>
internal sealed partial class CvIntentPatterns
{
    // Improvement / result terms (Norwegian stems).
    [GeneratedRegex(@"\b(resultat|forbedr|redus|øk|voks|akselerer|optimaliser)\w*", RegexOptions.IgnoreCase)]
    internal static partial Regex ImprovementTermRegex();

    // CV operational field, Norwegian ("Ansvarlig for").
    [GeneratedRegex(@"^Ansvarlig\s+for", RegexOptions.IgnoreCase)]
    internal static partial Regex NorwegianResponsibleForRegex();

    // CV operational field, English ("Responsible for").
    [GeneratedRegex(@"^Responsible\s+for", RegexOptions.IgnoreCase)]
    internal static partial Regex ResponsibleForRegex();

    // Metric-value co-occurrence: number immediately followed by a unit.
    [GeneratedRegex(@"\b\d+(\.\d+)?\s*(%|ms|s|m|h|d|k|x)(?!\w)", RegexOptions.IgnoreCase)]
    internal static partial Regex QuantityWithUnitRegex();

    // Bullet item: a line starting with a bullet marker followed by whitespace.
    [GeneratedRegex(@"(^|\n)[-\u2022\*\+]\s+(.*)", RegexOptions.Multiline)]
    internal static partial Regex BulletItemRegex();
}
