using System.Text.Json.Nodes;

namespace LanneVio.Importer;

/// <summary>
/// Describes a document's layout: its headings and their order, tables, columns and bold
/// headings, and whether the organisation and institution come before the title and area.
/// </summary>
internal static class OfflineResumeStructureSignatureBuilder
{
    public static OfflineResumeStructureSignature Build(
        ExtractedResumeDocument document,
        OfflineResumeSectionClassification classification,
        string json)
    {
        ClassifiedResumeHeading[] headings = classification.Headings.OrderBy(static heading => heading.Order).ToArray();
        ExtractedResumeLine[] headingLines = document.Lines
            .Where((line, index) => classification.HeadingBlockIds.Contains(OfflineResumeTraceBuilder.SourceId(line, index)))
            .ToArray();
        JsonObject? root = JsonNode.Parse(json) as JsonObject;
        return new OfflineResumeStructureSignature(
            document.SourceFormat.ToString(),
            headings.Select(static heading => heading.NormalizedText).ToArray(),
            headings.Select(static heading => heading.Section.ToString()).Distinct().ToArray(),
            document.Lines.Any(static line => line.Type == ExtractedResumeBlockType.TableRow),
            document.Lines.Select(static line => line.ColumnCount ?? 1).DefaultIfEmpty(1).Max(),
            headingLines.Length > 0 && headingLines.All(static line => line.IsBold),
            ComesFirst(document, FirstEntry(root, "work"), "name", "position"),
            ComesFirst(document, FirstEntry(root, "education"), "institution", "area"));
    }

    private static JsonObject? FirstEntry(JsonObject? root, string section) =>
        (root?[section] as JsonArray)?.FirstOrDefault() as JsonObject;

    /// <summary>
    /// Whether the first property's text comes before the second's in the document; null when
    /// either is missing from the entry or the document.
    /// </summary>
    private static bool? ComesFirst(ExtractedResumeDocument document, JsonObject? entry, string first, string second)
    {
        (int, int)? firstAt = Find(document, (entry?[first] as JsonValue)?.ToString());
        (int, int)? secondAt = Find(document, (entry?[second] as JsonValue)?.ToString());
        return firstAt is null || secondAt is null ? null : firstAt.Value.CompareTo(secondAt.Value) < 0;
    }

    private static (int Line, int Column)? Find(ExtractedResumeDocument document, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        for (int index = 0; index < document.Lines.Count; index++)
        {
            int column = document.Lines[index].Text.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            if (column >= 0)
            {
                return (index, column);
            }
        }

        return null;
    }
}
