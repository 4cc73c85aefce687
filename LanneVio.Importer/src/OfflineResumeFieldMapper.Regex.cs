using System.Text.RegularExpressions;

namespace LanneVio.Importer;

internal sealed partial class OfflineResumeFieldMapper
{
    private static partial Regex NumericDateRegex() => GeneratedRegexAttribute.Get(typeof(OfflineResumeFieldMapper), nameof(NumericDateRegex));

    private static partial Regex NamedMonthRegex() => GeneratedRegexAttribute.Get(typeof(OfflineResumeFieldMapper), nameof(NamedMonthRegex));

    private static partial Regex EmailRegex() => GeneratedRegexAttribute.Get(typeof(OfflineResumeFieldMapper), nameof(EmailRegex));

    private static partial Regex UrlRegex() => GeneratedRegexAttribute.Get(typeof(OfflineResumeFieldMapper), nameof(UrlRegex));

    private static partial Regex PhoneRegex() => GeneratedRegexAttribute.Get(typeof(OfflineResumeFieldMapper), nameof(PhoneRegex));
}
