/*
 * Chooses which catalog items to keep by reading an AI response for item ids and JSON paths, then
 * adding keyword-ranked catalog items when the AI names too few. The AI text is parsed in layers:
 * first a JSON container found in the whole text or in the first fenced block, then
 * id-and-confidence pairs in loose prose, then bare id or path patterns. Ids are matched to the
 * catalog through zero-padded and prefix variants and an optional alias map. Confidences given as
 * fractions, percents or strings are all turned into a whole percent from 0 to 100. Results keep
 * their discovery order, with AI ids first, then AI paths, then fallback ranking, and the list is
 * cut to the requested count.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanneVio.Modules.AiCustomizer;

public static partial class AICustomizerSelectionEngine
{
    /// <summary>
    /// Returns at most maxSections results. An empty catalog or a non-positive maxSections gives an
    /// empty list before any parsing, and a null catalog throws. Candidates without a confidence
    /// are never rejected. minConfidencePercent is first clamped to 0–100, so a threshold of 150
    /// behaves as 100.
    /// </summary>
    public static IReadOnlyList<SelectedItemResult> SelectTopItems(
        AICustomizerSelectionCatalog catalog,
        string jobAdText,
        string? aiResponseText,
        int maxSections,
        int minConfidencePercent = 0,
        IReadOnlyDictionary<string, string>? idAliases = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        if (catalog.Items.Length == 0 || maxSections <= 0)
        {
            return [];
        }

        // Rejection is tracked per resolved catalog item, not per raw id. If "node-7" at 30 and
        // "node-0007" at 90 both resolve to the same item under a threshold of 50, the item is
        // rejected whichever comes first.
        var rejectedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selected = new List<SelectedItemResult>();
        // Ids already emitted, compared ignoring case. An item found both as an id and as a path
        // appears only once, as the id result.
        var selectedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalizedMinConfidence = NormalizeConfidence(minConfidencePercent);

        foreach (var candidate in ExtractNodeSelectionCandidates(aiResponseText))
        {
            // Ids that cannot be resolved are dropped silently and do not count toward
            // maxSections.
            var item = ResolveItem(catalog, candidate.Id, idAliases);

            if (item is null)
            {
                continue;
            }

            if (candidate.Confidence is { } confidence && confidence < normalizedMinConfidence)
            {
                rejectedIds.Add(item.Id);
                continue;
            }

            // The first accepted candidate for an item fixes its confidence and its position.
            // Later candidates that resolve to the same item are ignored.
            if (selectedIds.Add(item.Id))
            {
                selected.Add(new(item.Id, candidate.Confidence, AiSelectionSource.AiId));
            }
        }

        // This is needed because a low-confidence candidate can arrive after an accepted one for
        // the same item. The item's id stays in selectedIds, and rejectedIds keeps it out of the
        // path and fallback stages.
        selected.RemoveAll(item => rejectedIds.Contains(item.Id));

        // Path selections carry no confidence, so the threshold cannot apply to them. Only items
        // already rejected through an id are skipped.
        foreach (var aiPath in ExtractJsonPaths(aiResponseText))
        {
            var item = catalog.FindByPath(aiPath);

            if (item is null || rejectedIds.Contains(item.Id))
            {
                continue;
            }

            if (selectedIds.Add(item.Id))
            {
                selected.Add(new(item.Id, null, AiSelectionSource.AiPath));
            }
        }

        // Fallback runs only when the AI picks fall short and asks RankItems for exactly the
        // missing count. For example, maxSections 5 with 2 selected requests 3 items, drawn from
        // those neither selected nor rejected.
        if (selected.Count < maxSections)
        {
            var excluded = new HashSet<string>(selectedIds, StringComparer.OrdinalIgnoreCase);
            excluded.UnionWith(rejectedIds);

            var fallbackItems = RankItems(
                catalog.Items.Where(item => !excluded.Contains(item.Id)),
                jobAdText,
                aiResponseText,
                maxSections - selected.Count);

            selected.AddRange(fallbackItems.Select(item => new SelectedItemResult(
                item.Id,
                null,
                AiSelectionSource.FallbackRanking)));
        }

        List<SelectedItemResult> orderedResults = [];
        // The AI stages are not capped. If they found more than maxSections items, only the
        // earliest ones survive this cut.
        orderedResults.AddRange(selected.Take(maxSections));
        return orderedResults;
    }

    /// <summary>
    /// Tries the raw id, then each variant from ExpandIdAliases, and returns the first catalog hit.
    /// When an alias map is given, every variant is looked up only through that map and never
    /// directly in the catalog. In that case an id missing from the map resolves to null.
    /// </summary>
    private static AICustomizerCatalogItem? ResolveItem(
        AICustomizerSelectionCatalog catalog,
        string candidateId,
        IReadOnlyDictionary<string, string>? idAliases)
    {
        foreach (var lookupId in ExpandIdAliases(candidateId).Prepend(candidateId))
        {
            if (idAliases is not null)
            {
                if (idAliases.TryGetValue(lookupId, out var aliasedId))
                {
                    var item = catalog.FindById(aliasedId);
                    if (item is not null)
                    {
                        return item;
                    }
                }

                continue;
            }

            var direct = catalog.FindById(lookupId);
            if (direct is not null)
            {
                return direct;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields nothing for null or blank input; otherwise it yields the trimmed id. For ids of the
    /// form node-N or id-N in any letter case, it also yields six spellings with node-, ID- and id-
    /// prefixes and the number padded to four and to three digits.
    /// </summary>
    private static IEnumerable<string> ExpandIdAliases(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            yield break;
        }

        var trimmed = id.Trim();
        yield return trimmed;

        var match = NodeIdNumberRegex().Match(trimmed);
        if (!match.Success)
        {
            yield break;
        }

        var digits = match.Groups["n"].Value;
        // Pads to four digits: "7" becomes "0007" and "12345" stays "12345", so an id like
        // "node-7" is also tried as "node-0007" and "node-007".
        var fourDigits = digits.PadLeft(4, '0');
        var threeDigits = digits.PadLeft(3, '0');

        yield return "node-" + fourDigits;
        yield return "node-" + threeDigits;
        yield return "ID-" + fourDigits;
        yield return "ID-" + threeDigits;
        yield return "id-" + fourDigits;
        yield return "id-" + threeDigits;
    }

    /// <summary>
    /// Mirrors ExtractNodeSelectionCandidates. Each segment is tried first as path-shaped JSON; if
    /// it parses as an id-shaped selection instead, the AI is taken to have answered with ids and
    /// no paths are returned. Only when neither shape is found does it scan for $.-style path
    /// patterns, deduplicated ignoring case in first-seen order.
    /// </summary>
    private static IEnumerable<string> ExtractJsonPaths(string? aiResponseText)
    {
        if (string.IsNullOrWhiteSpace(aiResponseText))
        {
            return [];
        }

        // The whole response is tried before the first fenced block. The fenced block gives a
        // second chance when the first JSON container in the whole text lacks the expected keys or
        // does not close.
        var segments = new List<string> { aiResponseText };
        var fencedJson = ExtractFirstJsonCodeFence(aiResponseText);
        if (!string.IsNullOrWhiteSpace(fencedJson))
        {
            segments.Add(fencedJson);
        }

        foreach (var segment in segments)
        {
            if (TryExtractPathsFromJson(segment, out var selectedPaths))
            {
                return selectedPaths;
            }

            if (TryExtractSelectionsFromJson(segment, out _))
            {
                return [];
            }
        }

        var pathMatches = JsonPathRegex().Matches(aiResponseText);

        List<string> orderedPaths = [];
        orderedPaths.AddRange(pathMatches
            .Select(match => match.Value)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase));
        return orderedPaths;
    }

    /// <summary>
    /// Returns true for any array root, taking its strings as paths, so an array holding only
    /// objects yields no paths. It also returns true for an object with an array under
    /// selectedPaths, paths or selected, checked in that order with names ignoring case. For
    /// selected, each object's path string is taken and other elements are skipped.
    /// </summary>
    private static bool TryExtractPathsFromJson(string text, out IReadOnlyList<string> paths)
    {
        paths = [];

        if (!TryExtractJsonCandidate(text, out var json))
        {
            return false;
        }

        // The text is parsed again even though TryExtractJsonCandidate has already checked it. Any
        // exception inside is swallowed and reported as false.
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });

            var root = document.RootElement;

            // The id extractor treats the same array root as ids. So SelectTopItems tries each
            // string in a bare array both as an id and as a path.
            if (root.ValueKind == JsonValueKind.Array)
            {
                paths = ExtractStringArray(root);
                return true;
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (TryGetArrayProperty(root, "selectedPaths", out var selectedPaths))
            {
                paths = ExtractStringArray(selectedPaths);
                return true;
            }

            if (TryGetArrayProperty(root, "paths", out var plainPaths))
            {
                paths = ExtractStringArray(plainPaths);
                return true;
            }

            if (TryGetArrayProperty(root, "selected", out var selected))
            {
                var selectedPathList = new List<string>();
                foreach (var element in selected.EnumerateArray())
                {
                    if (element.ValueKind == JsonValueKind.Object
                        && TryGetStringProperty(element, "path", out var path)
                        && !string.IsNullOrWhiteSpace(path))
                    {
                        selectedPathList.Add(path.Trim());
                    }
                }

                paths = selectedPathList;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Works through layers and stops at the first that applies. The layers are: a JSON container
    /// with id-shaped keys (whole text, then first fenced block); an empty result if that container
    /// is path-shaped instead; id-confidence pairs in loose text; and finally bare node-N or id-N
    /// tokens without confidence, deduplicated ignoring case.
    /// </summary>
    private static IEnumerable<NodeSelectionCandidate> ExtractNodeSelectionCandidates(string? aiResponseText)
    {
        if (string.IsNullOrWhiteSpace(aiResponseText))
        {
            return [];
        }

        var segments = new List<string> { aiResponseText };
        var fencedJson = ExtractFirstJsonCodeFence(aiResponseText);
        if (!string.IsNullOrWhiteSpace(fencedJson))
        {
            segments.Add(fencedJson);
        }

        foreach (var segment in segments)
        {
            // An empty list is returned when a recognized key holds an empty array. The loose-text
            // scans below are then never reached.
            if (TryExtractSelectionsFromJson(segment, out var objectSelections))
            {
                return objectSelections;
            }

            if (TryExtractPathsFromJson(segment, out _))
            {
                return [];
            }
        }

        var looseObjects = ExtractNodeSelectionsFromLooseText(aiResponseText);
        if (looseObjects.Count > 0)
        {
            return looseObjects;
        }

        var ids = NodeIdRegex().Matches(aiResponseText);

        List<NodeSelectionCandidate> orderedResults = [];
        orderedResults.AddRange(ids
            .Select(match => match.Value)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(id => new NodeSelectionCandidate(id, null)));
        return orderedResults;
    }

    /// <summary>
    /// Recognizes an array root, or an object with an array under selectedIds, matchedIds, ids,
    /// matchedResumeElements or selected, in that priority order and ignoring case. An object
    /// carrying both ids and selected therefore uses ids only.
    /// </summary>
    private static bool TryExtractSelectionsFromJson(string text, out IReadOnlyList<NodeSelectionCandidate> selections)
    {
        selections = [];

        if (!TryExtractJsonCandidate(text, out var json))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });

            var root = document.RootElement;

            if (root.ValueKind == JsonValueKind.Array)
            {
                selections = ExtractSelectionArray(root);
                return true;
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (TryGetArrayProperty(root, "selectedIds", out var selectedIds))
            {
                selections = ExtractSelectionArray(selectedIds);
                return true;
            }

            if (TryGetArrayProperty(root, "matchedIds", out var matchedIds))
            {
                selections = ExtractSelectionArray(matchedIds);
                return true;
            }

            if (TryGetArrayProperty(root, "ids", out var ids))
            {
                selections = ExtractSelectionArray(ids);
                return true;
            }

            if (TryGetArrayProperty(root, "matchedResumeElements", out var matchedResumeElements))
            {
                selections = ExtractSelectionArray(matchedResumeElements);
                return true;
            }

            if (TryGetArrayProperty(root, "selected", out var selected))
            {
                selections = ExtractSelectionArray(selected);
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Accepts plain id strings and objects with a string id and an optional confidence. Other
    /// elements and blank ids are skipped.
    /// </summary>
    private static IReadOnlyList<NodeSelectionCandidate> ExtractSelectionArray(JsonElement array)
    {
        if (array.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var candidates = new List<NodeSelectionCandidate>();

        foreach (var element in array.EnumerateArray())
        {
            if (element.ValueKind == JsonValueKind.String)
            {
                var value = element.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    candidates.Add(new(value.Trim(), null));
                }
            }
            else if (element.ValueKind == JsonValueKind.Object
                && TryGetStringProperty(element, "id", out var id)
                && !string.IsNullOrWhiteSpace(id))
            {
                int? confidence = TryGetConfidenceProperty(element, "confidence", out var percent)
                    ? percent
                    : null;
                candidates.Add(new(id.Trim(), confidence));
            }
        }

        List<NodeSelectionCandidate> distinctCandidates = [];
        // Duplicates compared ignoring case collapse to one entry per id in first-seen order. The
        // kept entry is one with a confidence, the highest if several have one. For example,
        // ["node-1", {"id":"NODE-1","confidence":0.4}] keeps NODE-1 at 40.
        distinctCandidates.AddRange(candidates
            .GroupBy(candidate => candidate.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(candidate => candidate.Confidence.HasValue)
                .ThenByDescending(candidate => candidate.Confidence ?? int.MinValue)
                .First()));
        return distinctCandidates;
    }

    /// <summary>
    /// Clamps to 0–100, so 150 becomes 100 and -5 becomes 0.
    /// </summary>
    private static int NormalizeConfidence(int confidence) => Math.Max(0, Math.Min(100, confidence));

    /// <summary>
    /// Keeps only non-blank strings, trimmed. Later duplicates that differ only in case are
    /// dropped, keeping the first spelling.
    /// </summary>
    private static IReadOnlyList<string> ExtractStringArray(JsonElement array)
    {
        if (array.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var values = new List<string>();

        foreach (var element in array.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var value = element.GetString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value.Trim());
            }
        }

        List<string> distinctValues = [];
        distinctValues.AddRange(values.Distinct(StringComparer.OrdinalIgnoreCase));
        return distinctValues;
    }

    /// <summary>
    /// Returns the body of the first triple-backtick fence, optionally tagged json in any letter
    /// case, whose content begins with { or [. The content must end with the matching bracket just
    /// before the closing fence. Returns null when no such fence exists.
    /// </summary>
    private static string? ExtractFirstJsonCodeFence(string text)
    {
        var match = JsonCodeFenceRegex().Match(text);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Finds the first substring that is a balanced, parseable JSON object or array, preferring one
    /// that starts the trimmed text.
    /// </summary>
    private static bool TryExtractJsonCandidate(string text, out string jsonCandidate)
    {
        jsonCandidate = string.Empty;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        // When the trimmed text opens with a bracket, no later container is searched if it fails
        // to close; one that closes around text that is no JSON is passed over like prose.
        if (IsJsonContainerStart(trimmed[0]))
        {
            if (!TryFindJsonDocumentEnd(trimmed, 0, out var end))
            {
                return false;
            }

            jsonCandidate = trimmed.Substring(0, end + 1);
            if (IsJson(jsonCandidate))
            {
                return true;
            }
        }

        var start = FindNextJsonContainerStart(trimmed, 0);
        while (start >= 0)
        {
            if (TryFindJsonDocumentEnd(trimmed, start, out var end) && IsJson(trimmed.Substring(start, end - start + 1)))
            {
                jsonCandidate = trimmed.Substring(start, end - start + 1);
                return true;
            }

            // A bracket that does not close cleanly, or closes around text that is no JSON such as
            // "[see below]", is skipped and the scan resumes one character later, so such prose
            // before real JSON does not block it.
            start = FindNextJsonContainerStart(trimmed, start + 1);
        }

        return false;
    }

    /// <summary>
    /// Walks from an opening bracket with a stack of expected closers and ignores brackets inside
    /// double-quoted strings, where backslash escapes are honored. It returns the index of the
    /// closer that empties the stack, so for {"a":"}"} the quoted brace is skipped and the last
    /// character is the end. A closer of the wrong kind, as in "{ ]", or text that ends unbalanced
    /// returns false.
    /// </summary>
    private static bool TryFindJsonDocumentEnd(string text, int startIndex, out int endIndex)
    {
        endIndex = -1;

        if (string.IsNullOrEmpty(text) || startIndex < 0 || startIndex >= text.Length)
        {
            return false;
        }

        var opening = text[startIndex];
        if (!IsJsonContainerStart(opening))
        {
            return false;
        }

        var expectedClosers = new Stack<char>();
        expectedClosers.Push(opening == '{' ? '}' : ']');

        var inString = false;
        var escaped = false;

        for (var i = startIndex + 1; i < text.Length; i++)
        {
            var ch = text[i];

            if (inString)
            {
                // An escaped character, including an escaped quote, never ends the string.
                if (escaped)
                {
                    escaped = false;
                }
                else if (ch == '\\')
                {
                    escaped = true;
                }
                else if (ch == '"')
                {
                    inString = false;
                }
            }
            else if (ch == '"')
            {
                inString = true;
            }
            else if (ch == '{')
            {
                expectedClosers.Push('}');
            }
            else if (ch == '[')
            {
                expectedClosers.Push(']');
            }
            else if (ch == '}' || ch == ']')
            {
                if (expectedClosers.Count == 0 || expectedClosers.Peek() != ch)
                {
                    return false;
                }

                expectedClosers.Pop();
                if (expectedClosers.Count == 0)
                {
                    endIndex = i;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns -1 when no bracket remains at or after fromIndex.
    /// </summary>
    private static int FindNextJsonContainerStart(string text, int fromIndex)
    {
        for (var i = fromIndex; i < text.Length; i++)
        {
            if (IsJsonContainerStart(text[i]))
            {
                return i;
            }
        }

        return -1;
    }

    private static bool IsJsonContainerStart(char c) => c is '[' or '{';

    /// <summary>
    /// Uses the same lenient options as the extractors, allowing trailing commas and comments, so
    /// checking and extraction agree. Only JsonException counts as invalid.
    /// </summary>
    private static bool IsJson(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Looks up the name ignoring case and succeeds only if its value is an array. Otherwise the
    /// out value is reset to default.
    /// </summary>
    private static bool TryGetArrayProperty(JsonElement obj, string propertyName, out JsonElement array)
    {
        if (TryGetPropertyIgnoreCase(obj, propertyName, out array) && array.ValueKind == JsonValueKind.Array)
        {
            return true;
        }

        array = default;
        return false;
    }

    /// <summary>
    /// A null or non-string value under the name counts as absent.
    /// </summary>
    private static bool TryGetStringProperty(JsonElement obj, string propertyName, out string? value)
    {
        if (TryGetPropertyIgnoreCase(obj, propertyName, out var property) && property.ValueKind == JsonValueKind.String)
        {
            value = property.GetString();
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// A property that is present but cannot be parsed returns false. The candidate is then left
    /// without a confidence rather than set to 0.
    /// </summary>
    private static bool TryGetConfidenceProperty(JsonElement obj, string propertyName, out int confidencePercent)
    {
        confidencePercent = 0;

        if (!TryGetPropertyIgnoreCase(obj, propertyName, out var property))
        {
            return false;
        }

        if (TryParseConfidenceToken(property, out var value))
        {
            confidencePercent = NormalizeConfidence(ToConfidencePercent(value));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts JSON numbers, or strings with trailing % signs removed. Strings are parsed with the
    /// invariant culture and then the current culture, so "85%" gives 85 and "0.9" gives 0.9.
    /// Scaling is left to ToConfidencePercent.
    /// </summary>
    private static bool TryParseConfidenceToken(JsonElement prop, out double value)
    {
        value = 0d;

        if (prop.ValueKind == JsonValueKind.Number)
        {
            return prop.TryGetDouble(out value);
        }

        if (prop.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var raw = prop.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        raw = raw.Trim().TrimEnd('%');
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Values up to 1 are read as fractions and larger values as percents, with halves rounded away
    /// from zero: 0.85 gives 85, 1 gives 100 and 72.5 gives 73. NaN and infinities give 0.
    /// Negatives are scaled too, so -0.2 gives -20, which callers clamp to 0.
    /// </summary>
    private static int ToConfidencePercent(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0;
        }

        var percent = value <= 1d ? value * 100d : value;
        return (int)Math.Round(percent, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Collects id-confidence pairs from prose in two passes and merges them by the same rule as
    /// ExtractSelectionArray. The first pass matches a quoted "id" value or a bare node-N or id-N
    /// followed within 120 characters by a quoted "confidence" or "score" key. The second pass
    /// searches up to 500 characters after each bare id for a confidence or score value written
    /// with : or =. Only ids paired with a confidence are kept.
    /// </summary>
    private static IReadOnlyList<NodeSelectionCandidate> ExtractNodeSelectionsFromLooseText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        var objectMatches = IdConfidencePairRegex().Matches(text);
        var candidates = new List<NodeSelectionCandidate>();

        foreach (Match match in objectMatches)
        {
            // Only one of the two alternatives can succeed in a match, so the other group is
            // empty.
            var id = match.Groups["id"].Success ? match.Groups["id"].Value : match.Groups["id2"].Value;
            if (!string.IsNullOrWhiteSpace(id) && TryParseConfidenceRaw(match.Groups["conf"].Value, out var confidence))
            {
                candidates.Add(new(id.Trim(), confidence));
            }
        }

        foreach (Match idMatch in NodeIdRegex().Matches(text))
        {
            if (!idMatch.Success || string.IsNullOrWhiteSpace(idMatch.Value))
            {
                continue;
            }

            var id = idMatch.Value.Trim();
            var tailStart = idMatch.Index + idMatch.Length;
            // The window is cut at the end of the text. An id right at the end has no tail and is
            // skipped.
            var tailLength = Math.Min(500, text.Length - tailStart);
            if (tailLength <= 0)
            {
                continue;
            }

            var tail = text.Substring(tailStart, tailLength);
            // The first confidence-like value anywhere in the window is used, even if it comes
            // after another id.
            var confidenceMatch = ConfidenceValueRegex().Match(tail);
            if (confidenceMatch.Success && TryParseConfidenceRaw(confidenceMatch.Groups["conf"].Value, out var tailConfidence))
            {
                candidates.Add(new(id, tailConfidence));
            }
        }

        List<NodeSelectionCandidate> distinctCandidates = [];
        distinctCandidates.AddRange(candidates
            .GroupBy(candidate => candidate.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(candidate => candidate.Confidence.HasValue)
                .ThenByDescending(candidate => candidate.Confidence ?? int.MinValue)
                .First()));
        return distinctCandidates;
    }

    /// <summary>
    /// Commas become dots before an invariant parse, so "0,9" gives 90 and "87,5%" gives 88.
    /// </summary>
    private static bool TryParseConfidenceRaw(string? raw, out int confidencePercent)
    {
        confidencePercent = 0;

        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var normalized = raw.Trim().TrimEnd('%').Replace(',', '.');
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        confidencePercent = NormalizeConfidence(ToConfidencePercent(value));
        return true;
    }

    /// <summary>
    /// Scans linearly and returns the first property whose name matches ignoring case. With
    /// duplicate names, the earliest one wins.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement obj, string propertyName, out JsonElement value)
    {
        foreach (var property in obj.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Orders candidates by Order, then scores each by how many distinct keywords from the job ad
    /// and the AI text occur in its text. Items scoring above zero are returned by score, with ties
    /// broken by label ignoring case in the current culture; equal labels keep Order because LINQ
    /// sorting is stable. With no keywords, or no item scoring above zero, the first maxItems by
    /// Order are returned.
    /// </summary>
    public static IReadOnlyList<AICustomizerCatalogItem> RankItems(
        IEnumerable<AICustomizerCatalogItem> candidates,
        string jobAdText,
        string? aiResponseText,
        int maxItems)
    {
        var orderedItems = candidates.OrderBy(item => item.Order).ToArray();
        var keywords = ExtractKeywords(jobAdText)
            .Concat(ExtractKeywords(aiResponseText))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (keywords.Length == 0)
        {
            List<AICustomizerCatalogItem> firstItems = [];
            firstItems.AddRange(orderedItems.Take(maxItems));
            return firstItems;
        }

        // For example, with keywords "python", "azure" and "team", an item mentioning Python and
        // Azure scores 2. It comes before an item mentioning only teamwork, which scores 1 because
        // matching is by substring.
        var rankedItems = orderedItems
            .Select(item => new { Item = item, Score = ScoreText(item.Text, keywords) })
            .Where(scored => scored.Score > 0)
            .OrderByDescending(scored => scored.Score)
            .ThenBy(scored => scored.Item.Label, StringComparer.CurrentCultureIgnoreCase)
            .Take(maxItems)
            .Select(scored => scored.Item)
            .ToArray();

        if (rankedItems.Length != 0)
        {
            return rankedItems;
        }

        return orderedItems.Take(maxItems).ToArray();
    }

    /// <summary>
    /// Counts keywords found anywhere in the text, ignoring case. Each keyword counts once, however
    /// often it appears.
    /// </summary>
    private static int ScoreText(string text, IReadOnlyList<string> keywords) =>
        keywords.Count(keyword => keyword.Length >= 4 && text.Contains(keyword, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Yields each run of four or more letters, decimal digits or hyphens. So "C#" and "SQL" are
    /// not keywords, while "node-12" and "Python3" are.
    /// </summary>
    private static IEnumerable<string> ExtractKeywords(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        foreach (Match match in KeywordRegex().Matches(text))
        {
            if (match.Success)
            {
                yield return match.Value;
            }
        }
    }

    /// <summary>
    /// Whole-string match used by ExpandIdAliases; the n group holds the digits.
    /// </summary>
    [GeneratedRegex("^(?:node|id)-(?<n>\\d+)$", RegexOptions.IgnoreCase, "nb-NO")]
    private static partial Regex NodeIdNumberRegex();

    [GeneratedRegex("[\\p{L}\\p{Nd}\\-]{4,}")]
    private static partial Regex KeywordRegex();

    [GeneratedRegex("\\b(?:node|id)-\\d+\\b", RegexOptions.IgnoreCase, "nb-NO")]
    private static partial Regex NodeIdRegex();

    /// <summary>
    /// Matches paths rooted at $. with dotted segments and optional numeric indices, such as
    /// $.experience[0].title.
    /// </summary>
    [GeneratedRegex("\\$\\.[A-Za-z0-9_]+(?:\\[\\d+\\])?(?:\\.[A-Za-z0-9_]+(?:\\[\\d+\\])?)*")]
    private static partial Regex JsonPathRegex();

    [GeneratedRegex("```(?:json)?\\s*(\\{[\\s\\S]*?\\}|\\[[\\s\\S]*?\\])\\s*```", RegexOptions.IgnoreCase, "nb-NO")]
    private static partial Regex JsonCodeFenceRegex();

    [GeneratedRegex("(?is)(\"id\"\\s*:\\s*\"(?<id>(?:node|id)-\\d+)\"|(?<id2>(?:node|id)-\\d+)).{0,120}?(\"confidence\"|\"score\")\\s*:\\s*(?<conf>-?\\d+(?:[.,]\\d+)?%?)", RegexOptions.IgnoreCase, "nb-NO")]
    private static partial Regex IdConfidencePairRegex();

    [GeneratedRegex("(?is)(?:\"confidence\"|\"score\"|\\bconfidence\\b|\\bscore\\b)\\s*[:=]\\s*(?<conf>-?\\d+(?:[.,]\\d+)?%?)", RegexOptions.IgnoreCase, "nb-NO")]
    private static partial Regex ConfidenceValueRegex();

    /// <summary>
    /// Confidence is set only for AiId results and may still be null there. AiPath and
    /// FallbackRanking results always carry null.
    /// </summary>
    public sealed record SelectedItemResult(string Id, int? Confidence, AiSelectionSource Source);

    /// <summary>
    /// One id parsed from the AI text. When Confidence is present, it is already clamped to 0–100.
    /// </summary>
    private sealed record NodeSelectionCandidate(string Id, int? Confidence);

    /// <summary>
    /// Records which stage produced a result, listed in the order the stages run.
    /// </summary>
    public enum AiSelectionSource
    {
        AiId,
        AiPath,
        FallbackRanking
    }
}
