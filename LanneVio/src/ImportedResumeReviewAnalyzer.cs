/*
 * Builds a review summary of an imported resume from three sources: field traces with low
 * confidence, non-blank source blocks that the import left unused, and a diff of the draft JSON
 * against a baseline JSON. Analyze takes the first two from the diagnostics and calls Compare for
 * the diff. Compare flattens both documents through the recursive Flatten into maps from leaf
 * paths to text, then walks the union of those paths. No state is kept between calls.
 */
using System.Text.Json;
using LanneVio.Abstractions;

namespace LanneVio;

internal static class ImportedResumeReviewAnalyzer
{
    /// <summary>
    /// The cut-off is strict, so a trace with confidence of exactly 0.80 is not reported as low.
    /// </summary>
    internal const double LowConfidenceThreshold = 0.80;

    public static ImportedResumeReviewAnalysis Analyze(
        string draftJson,
        ResumeImportDiagnostics diagnostics,
        string baselineJson)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);

        var lowConfidenceTraces = diagnostics.FieldTraces
            .Where(trace => trace.Confidence < LowConfidenceThreshold)
            .OrderBy(trace => trace.Target, StringComparer.Ordinal)
            .ToArray();

        // Blank blocks are dropped before matching, so an unused id that belongs to a blank block,
        // or to no block at all, adds nothing to missedBlocks.
        var unusedIds = diagnostics.UnusedBlockIds.ToHashSet(StringComparer.Ordinal);
        var sourceBlocks = diagnostics.SourceBlocks
            .Where(block => !string.IsNullOrWhiteSpace(block.Text))
            .OrderBy(block => block.Order)
            .ToArray();
        var missedBlocks = sourceBlocks
            .Where(block => unusedIds.Contains(block.Id))
            .ToArray();
        // Example: 10 non-blank blocks with 3 of them unused gives 7 used out of 10.
        var usedBlockCount = sourceBlocks.Length - missedBlocks.Length;

        var differences = Compare(draftJson, baselineJson);
        // A baseline that is only whitespace counts as no baseline, and in that case the
        // difference list is empty.
        return new ImportedResumeReviewAnalysis(
            lowConfidenceTraces,
            missedBlocks,
            differences,
            usedBlockCount,
            sourceBlocks.Length,
            !string.IsNullOrWhiteSpace(baselineJson));
    }

    /// <summary>
    /// Returns an empty list rather than throwing when the baseline is blank, when either root is
    /// not a JSON object, or when either text is malformed JSON.
    /// </summary>
    private static List<ImportedResumeDifference> Compare(string draftJson, string baselineJson)
    {
        if (string.IsNullOrWhiteSpace(baselineJson))
        {
            return [];
        }

        try
        {
            using var draft = JsonDocument.Parse(draftJson);
            using var baseline = JsonDocument.Parse(baselineJson);
            if (draft.RootElement.ValueKind != JsonValueKind.Object
                || baseline.RootElement.ValueKind != JsonValueKind.Object)
            {
                return [];
            }

            var draftLeaves = Flatten(draft.RootElement);
            var baselineLeaves = Flatten(baseline.RootElement);
            var differences = new List<ImportedResumeDifference>();
            // Sorting the paths keeps the order of differences stable. A path found only in the
            // draft is Added, one found only in the baseline is Missing, and one in both with
            // differing text is Changed.
            foreach (var path in draftLeaves.Keys.Union(baselineLeaves.Keys, StringComparer.Ordinal)
                .OrderBy(path => path, StringComparer.Ordinal))
            {
                var hasDraft = draftLeaves.TryGetValue(path, out var draftValue);
                if (!baselineLeaves.TryGetValue(path, out var baselineValue))
                {
                    differences.Add(new ImportedResumeDifference(
                        path,
                        ImportedResumeDifferenceKind.Added,
                        PreviousValue: null,
                        CurrentValue: draftValue));
                    continue;
                }

                if (!hasDraft)
                {
                    differences.Add(new ImportedResumeDifference(
                        path,
                        ImportedResumeDifferenceKind.Missing,
                        baselineValue,
                        CurrentValue: null));
                    continue;
                }

                // Values are compared as stored text, so 1 and 1.0 count as changed, while the
                // string "1" and the number 1 are equal.
                if (!string.Equals(draftValue, baselineValue, StringComparison.Ordinal))
                {
                    differences.Add(new ImportedResumeDifference(
                        path,
                        ImportedResumeDifferenceKind.Changed,
                        baselineValue,
                        draftValue));
                }
            }

            return differences;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static Dictionary<string, string> Flatten(JsonElement root)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        Flatten(root, string.Empty, values);
        return values;
    }

    /// <summary>
    /// Properties join with dots and array items append [index], so {"a":[{"b":1}]} yields the key
    /// a[0].b. An empty object or empty array adds no key at all.
    /// </summary>
    private static void Flatten(
        JsonElement element,
        string path,
        Dictionary<string, string> values)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject()
                    .OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    Flatten(property.Value, Join(path, property.Name), values);
                }

                break;
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    Flatten(item, $"{path}[{index}]", values);
                    index++;
                }

                break;
            // Strings are stored without quotes, while other scalars keep their raw JSON text, so
            // the string "true" matches the literal true.
            case JsonValueKind.String:
                values[path] = element.GetString() ?? string.Empty;
                break;
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
            case JsonValueKind.Null:
                values[path] = element.GetRawText();
                break;
        }
    }

    /// <summary>
    /// A property at the root gets no leading dot.
    /// </summary>
    private static string Join(string path, string property)
        => string.IsNullOrEmpty(path) ? property : path + "." + property;
}
