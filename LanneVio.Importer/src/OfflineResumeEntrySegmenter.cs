/*
 * Groups the classified lines of the Work and Education sections into entries, each anchored at a
 * line that holds a date range, and ignores lines of any other section. For each section, a first
 * pass records a marker per date line with its header values and the index where the entry begins.
 * A second pass gives each entry, as details, the lines after its date line up to where the next
 * entry begins.
 */
using System.Text.RegularExpressions;

namespace LanneVio.Importer;

internal sealed partial class OfflineResumeEntrySegmenter
{
    public static OfflineResumeEntrySegmentation Segment(
        IReadOnlyList<ClassifiedResumeLine> lines)
    {
        // Throws ArgumentNullException for a null list.
        ArgumentNullException.ThrowIfNull(lines);
        return new OfflineResumeEntrySegmentation(
            Segment(lines, ResumeSection.Work),
            Segment(lines, ResumeSection.Education));
    }

    /// <summary>
    /// Uses the same pattern as segmentation, so any text it accepts would start an entry there.
    /// </summary>
    internal static bool ContainsDateRange(string text)
    {
        return DateRangeRegex().IsMatch(text);
    }

    /// <summary>
    /// Example: Developer, Acme, 2019 - 2021, • built X, Lead, 2021 - now. The first entry gets
    /// headers Developer and Acme, starting at index 0. The second takes Lead, skipping the bullet,
    /// and starts at index 4, so the first entry's detail is "built X".
    /// </summary>
    private static List<ResumeEntrySegment> Segment(
        IReadOnlyList<ClassifiedResumeLine> allLines,
        ResumeSection section)
    {
        var sectionLines = allLines.Where(line => line.Section == section).ToArray();
        var markers = new List<DateMarker>();
        var previousDateLine = -1;

        for (var index = 0; index < sectionLines.Length; index++)
        {
            var match = DateRangeRegex().Match(sectionLines[index].Text);
            if (!match.Success) continue;

            var headers = SplitColumns(
                OfflineResumeText.NormalizeWhitespace(
                    DateRangeRegex().Replace(sectionLines[index].Text, string.Empty).Trim(' ', '|', ',', ';')),
                sectionLines[index].SourceBlockId);
            // Header lines for an entry come only from lines since the previous date line,
            // skipping bullets and other dated lines.
            var previousLines = sectionLines.Skip(previousDateLine + 1).Take(index - previousDateLine - 1)
                .Where(line => !line.IsBullet)
                .Where(line => !DateRangeRegex().IsMatch(line.Text))
                .Select(line => new ResumeEntryValue(line.Text, line.SourceBlockId))
                .ToList();
            // Text left on the date line (split on '|') wins; otherwise up to the last two plain
            // lines before it are used, e.g. a title line and a company line. When the section's
            // first entry had one line above its date line, later entries take one too, so a plain
            // detail line of the entry before stays one of its details.
            var headerLineCount = markers.Count > 0 && markers[0].DateLineIndex - markers[0].HeaderStart == 1 ? 1 : 2;
            IReadOnlyList<ResumeEntryValue> explicitHeaders =
                headers.Count > 0 ? headers : previousLines.TakeLast(headerLineCount).ToArray();
            // When the date line carries the headers, the entry starts at the date line itself, so
            // the entry before keeps every line up to it. Math.Max stops a header from reaching
            // back past the previous date line.
            var headerStart = headers.Count > 0
                ? index
                : Math.Max(previousDateLine + 1, index - explicitHeaders.Count);

            markers.Add(new DateMarker(
                index,
                headerStart,
                explicitHeaders,
                new ResumeEntryDateRange(
                    match.Groups["start"].Value,
                    match.Groups["end"].Value,
                    sectionLines[index].SourceBlockId)));
            previousDateLine = index;
        }

        var segments = new List<ResumeEntrySegment>(markers.Count);
        for (var markerIndex = 0; markerIndex < markers.Count; markerIndex++)
        {
            var marker = markers[markerIndex];
            // Ending at the next entry's header start keeps that entry's title and company lines
            // out of this entry's details.
            var end = markerIndex + 1 < markers.Count
                ? markers[markerIndex + 1].HeaderStart
                : sectionLines.Length;
            // Leading bullet marks and spaces are stripped, and lines left empty are dropped.
            var detailLines = sectionLines.Skip(marker.DateLineIndex + 1).Take(end - marker.DateLineIndex - 1)
                .Select(line => new ResumeEntryValue(
                    line.Text.TrimStart('•', '-', '–', '*', ' '),
                    line.SourceBlockId))
                .Where(value => !string.IsNullOrWhiteSpace(value.Text))
                .ToArray();

            segments.Add(new ResumeEntrySegment(marker.Headers, marker.Range, detailLines));
        }

        return segments;
    }

    /// <summary>
    /// Empty input gives an empty list, which sends the caller to the lines above the date line.
    /// </summary>
    private static List<ResumeEntryValue> SplitColumns(string value, string sourceBlockId)
    {
        return value
            .Split('|', StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim())
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => new ResumeEntryValue(part, sourceBlockId))
            .ToList();
    }

    /// <summary>
    /// Each side is a year with an optional month of 1 to 12 before it, or a word and a year; the
    /// end may also be one or two words, so open-ended ranges match.
    /// </summary>
    [GeneratedRegex(@"(?<start>(?:(?:0?[1-9]|1[0-2])[./-])?[12]\d{3}|[A-Za-zÆØÅæøå]+\s+[12]\d{3})\s*(?:-|–|—|til|to)\s*(?<end>(?:(?:0?[1-9]|1[0-2])[./-])?[12]\d{3}|[A-Za-zÆØÅæøå]+\s+[12]\d{3}|[A-Za-zÆØÅæøå.]+(?:\s+[A-Za-zÆØÅæøå.]+)?)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex DateRangeRegex();

    /// <summary>
    /// DateLineIndex and HeaderStart index the section's own lines, not the full input list.
    /// </summary>
    private sealed record DateMarker(
        int DateLineIndex,
        int HeaderStart,
        IReadOnlyList<ResumeEntryValue> Headers,
        ResumeEntryDateRange Range);
}
