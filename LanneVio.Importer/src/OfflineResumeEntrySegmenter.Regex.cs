using System.Text.RegularExpressions;

namespace LanneVio.Importer;

internal sealed partial class OfflineResumeEntrySegmenter
{
    private static partial Regex DateRangeRegex() => GeneratedRegexAttribute.Get(typeof(OfflineResumeEntrySegmenter), nameof(DateRangeRegex));
}
