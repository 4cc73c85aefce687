namespace LanneVio.Importer;

/// <summary>
/// Assembles the parse result: the JSON, its field traces, the profile matches, and the source
/// blocks that neither a heading nor any trace used.
/// </summary>
internal static class OfflineResumeTraceBuilder
{
    public static OfflineResumeParseResult Build(
        ExtractedResumeDocument document,
        IReadOnlyCollection<string> headingBlockIds,
        IReadOnlyList<OfflineResumeFieldTrace> fieldTraces,
        string json,
        IReadOnlyList<OfflineResumeProfileMatch> profileMatches)
    {
        HashSet<string> used = new(fieldTraces.SelectMany(static trace => trace.SourceBlockIds), StringComparer.Ordinal);
        used.UnionWith(headingBlockIds);
        string[] unused = document.Lines
            .Select((line, index) => (line, id: SourceId(line, index)))
            .Where(item => !string.IsNullOrWhiteSpace(item.line.Text) && !used.Contains(item.id))
            .Select(static item => item.id)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return new OfflineResumeParseResult(json, fieldTraces, unused, profileMatches);
    }

    /// <summary>The block id the classifier gives a line: its own id, else its one-based position.</summary>
    internal static string SourceId(ExtractedResumeLine line, int index) =>
        string.IsNullOrWhiteSpace(line.Id) ? $"document:block-{index + 1}" : line.Id;
}
