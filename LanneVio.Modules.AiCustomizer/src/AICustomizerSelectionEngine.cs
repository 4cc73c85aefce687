/*
 * Picks a limited number of level-2 nodes from the first root of a WinForms TreeView, using an AI
 * response and a job-ad text. Node ids found in the response are tried first, then "$."-style
 * paths resolved against the tree, and any slots still open are filled by counting keywords of
 * both texts that occur in each node's subtree text. Ids and paths come from the first JSON
 * document or fenced JSON block that yields any, with regex scans of loose text as fallback, and
 * confidences written as fractions or percents are brought to 0..100. Every AI match is lifted to
 * its level-2 ancestor and deduplicated by case-insensitive FullPath, so each node appears once.
 * SelectTopSections is a separate, simpler ranking of the root's direct children by the same
 * keyword count.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LanneVio.Modules.AiCustomizer;

/// <summary>
/// Holds no state; every method works only on its arguments and the tree passed in, so calls need
/// no particular order.
/// </summary>
public static class AICustomizerSelectionEngine
{
    /// <summary>
    /// Same selection as SelectTopNodesWithMetadata, keeping the order but dropping confidence and
    /// source.
    /// </summary>
    public static IReadOnlyList<TreeNode> SelectTopNodes(
        TreeView leftTree,
        string jobAdText,
        string aiResponseText,
        int maxSections,
        int minConfidencePercent = 0,
        IReadOnlyDictionary<string, TreeNode>? idToNodeMap = null)
    {
        return SelectTopNodesWithMetadata(leftTree, jobAdText, aiResponseText, maxSections, minConfidencePercent, idToNodeMap)
            .Select(x => x.Node)
            .ToList();
    }

    /// <summary>
    /// Returns at most maxSections level-2 nodes: AI-id matches first in the order the response
    /// gives them, then AI-path matches, then keyword-ranked fallback nodes not already chosen. A
    /// maxSections of zero or less returns an empty list at the first count check, because the id
    /// lookup then yields nothing.
    /// </summary>
    public static IReadOnlyList<SelectedNodeResult> SelectTopNodesWithMetadata(
        TreeView leftTree,
        string jobAdText,
        string aiResponseText,
        int maxSections,
        int minConfidencePercent = 0,
        IReadOnlyDictionary<string, TreeNode>? idToNodeMap = null)
    {
        if (leftTree.Nodes.Count == 0)
        {
            return Array.Empty<SelectedNodeResult>();
        }

        // Only the first top-level node serves as root; any further top-level nodes are never
        // searched by paths or ranking.
        var root = leftTree.Nodes[0];
        // When ids alone fill every slot, paths and keyword ranking are never computed.
        var byIds = SelectByAiIds(aiResponseText, idToNodeMap, maxSections, minConfidencePercent);
        if (byIds.Count >= maxSections)
        {
            return byIds;
        }

        // Each AI source is capped at maxSections on its own, so together they may hold up to
        // twice that before trimming.
        var byPath = SelectByAiPaths(root, aiResponseText, maxSections);
        // The two AI sources together cover every slot, an item named by both counting once. Merge
        // them, keep the first occurrence of each item by case-insensitive FullPath, and trim to
        // maxSections.
        if (byIds.Concat(byPath).Select(node => node.Node.FullPath).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= maxSections)
        {
            var merged = new List<SelectedNodeResult>(byIds.Count + byPath.Count);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in byIds.Concat(byPath))
            {
                if (seen.Add(node.Node.FullPath))
                {
                    merged.Add(node);
                }
            }

            return merged.Take(maxSections).ToList();
        }

        // Fewer distinct AI items than slots: keep them all in id-then-path order so the fallback
        // can fill the rest.
        var prioritized = new List<SelectedNodeResult>(byIds.Count + byPath.Count);
        var prioritizedSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in byIds.Concat(byPath))
        {
            if (prioritizedSeen.Add(node.Node.FullPath))
            {
                prioritized.Add(node);
            }
        }

        // Passing the chosen FullPaths as exclusions keeps the ranking from returning an item
        // already chosen, so the combined list has no duplicates. Example: maxSections 5 with 2 AI
        // items asks for 5 fallback nodes and trims the joined 7 to 5.
        var fallback = SelectTopLevel2Nodes(
                leftTree,
                jobAdText,
                aiResponseText,
                maxSections,
                prioritized.Select(node => node.Node.FullPath))
            .Select(node => new SelectedNodeResult(node, null, AiSelectionSource.FallbackRanking))
            .ToArray();

        // With no AI item at all, the fallback array is already capped at maxSections.
        if (prioritized.Count == 0)
        {
            return fallback;
        }

        var combined = new List<SelectedNodeResult>(prioritized.Count + fallback.Length);
        combined.AddRange(prioritized);
        combined.AddRange(fallback);
        return combined.Take(maxSections).ToList();
    }

    /// <summary>
    /// Ranks the direct children of the first root by keyword hits in their whole subtree, unlike
    /// the level-2 selection above, and uses no ids, paths or confidence.
    /// </summary>
    public static IReadOnlyList<TreeNode> SelectTopSections(TreeView leftTree, string jobAdText, string aiResponseText, int maxSections)
    {
        if (leftTree.Nodes.Count == 0)
        {
            return Array.Empty<TreeNode>();
        }

        var root = leftTree.Nodes[0];
        var sections = root.Nodes.Cast<TreeNode>().ToList();
        if (sections.Count == 0)
        {
            return Array.Empty<TreeNode>();
        }

        var keywords = ExtractKeywords(jobAdText)
            .Concat(ExtractKeywords(aiResponseText))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // No run of four or more word characters in either text: keep the first sections in tree
        // order.
        if (keywords.Length == 0)
        {
            return sections.Take(Math.Min(maxSections, sections.Count)).ToList();
        }

        // Sections with no hit are dropped; ties sort by text under the current culture, ignoring
        // case, so tie order can differ between cultures.
        var scored = sections
            .Select(section => new
            {
                Node = section,
                Score = ScoreSection(section, keywords)
            })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Node.Text, StringComparer.CurrentCultureIgnoreCase)
            .Take(Math.Min(maxSections, sections.Count))
            .Select(x => x.Node)
            .ToArray();

        // If no section scores, fall back to tree order rather than return nothing.
        return scored.Length > 0
            ? scored
            : sections.Take(Math.Min(maxSections, sections.Count)).ToArray();
    }

    /// <summary>
    /// Resolves each path, lifts the node to its level-2 ancestor and keeps the first occurrence
    /// per FullPath; paths that do not resolve or land above level 2 are skipped. The "basics"
    /// exclusion of the fallback ranking does not apply here.
    /// </summary>
    private static List<SelectedNodeResult> SelectByAiPaths(TreeNode root, string aiResponseText, int maxSections)
    {
        if (maxSections <= 0)
        {
            return [];
        }

        var selected = new List<SelectedNodeResult>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Paths come in the order the response lists them, so earlier paths take the slots.
        foreach (var path in ExtractJsonPaths(aiResponseText))
        {
            var node = ResolvePathToNode(root, path);
            if (node is null)
            {
                continue;
            }

            var level2 = GetLevel2Ancestor(node);
            if (level2 is null)
            {
                continue;
            }

            if (!seenPaths.Add(level2.FullPath))
            {
                continue;
            }

            selected.Add(new SelectedNodeResult(level2, null, AiSelectionSource.AiPath));
            if (selected.Count >= maxSections)
            {
                break;
            }
        }

        return selected;
    }

    /// <summary>
    /// Same flow as SelectByAiPaths, but ids are looked up in idToNodeMap and the candidate's
    /// confidence is carried into the result. Without a non-empty map, ids are never used, whatever
    /// the response holds.
    /// </summary>
    private static List<SelectedNodeResult> SelectByAiIds(
        string aiResponseText,
        IReadOnlyDictionary<string, TreeNode>? idToNodeMap,
        int maxSections,
        int minConfidencePercent)
    {
        if (maxSections <= 0 || idToNodeMap is null || idToNodeMap.Count == 0)
        {
            return [];
        }

        var selected = new List<SelectedNodeResult>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Candidates arrive already filtered by minConfidencePercent and deduplicated by id; two
        // ids can still lift to one level-2 ancestor, and then only the first counts.
        foreach (var candidate in ExtractNodeSelectionCandidates(aiResponseText, minConfidencePercent))
        {
            if (!TryResolveNodeFromIdMap(idToNodeMap, candidate.Id, out var node) || node is null)
            {
                continue;
            }

            var level2 = GetLevel2Ancestor(node);
            if (level2 is null || !seenPaths.Add(level2.FullPath))
            {
                continue;
            }

            selected.Add(new SelectedNodeResult(level2, candidate.Confidence, AiSelectionSource.AiId));
            if (selected.Count >= maxSections)
            {
                break;
            }
        }

        return selected;
    }

    /// <summary>
    /// Exact key first, then the alias forms; the dictionary's own comparer decides whether case
    /// matters.
    /// </summary>
    private static bool TryResolveNodeFromIdMap(
        IReadOnlyDictionary<string, TreeNode> idToNodeMap,
        string candidateId,
        out TreeNode? node)
    {
        if (idToNodeMap.TryGetValue(candidateId, out node))
        {
            return true;
        }

        foreach (var alias in ExpandIdAliases(candidateId))
        {
            if (idToNodeMap.TryGetValue(alias, out node))
            {
                return true;
            }
        }

        node = null;
        return false;
    }

    /// <summary>
    /// Yields the trimmed id, then, for ids of the form node-N or id-N in any case, six padded
    /// forms. Example: "Node-7" gives "Node-7", "node-0007", "node-007", "ID-0007", "ID-007",
    /// "id-0007", "id-007". PadLeft never shortens, so leading zeros stay: "node-0012" never yields
    /// "node-12".
    /// </summary>
    private static IEnumerable<string> ExpandIdAliases(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            yield break;
        }

        var trimmed = id.Trim();
        yield return trimmed;

        var match = Regex.Match(trimmed, @"^(?:node|id)-(?<n>\d+)$", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            yield break;
        }

        var numeric = match.Groups["n"].Value;
        var pad4 = numeric.PadLeft(4, '0');
        var pad3 = numeric.PadLeft(3, '0');

        yield return $"node-{pad4}";
        yield return $"node-{pad3}";
        yield return $"ID-{pad4}";
        yield return $"ID-{pad3}";
        yield return $"id-{pad4}";
        yield return $"id-{pad3}";
    }

    /// <summary>
    /// Takes the paths from the first of two texts, the whole response and its first fenced JSON
    /// block, whose JSON yields any; only if neither does is the raw text scanned for $.name or
    /// $.name[n] chains.
    /// </summary>
    private static IEnumerable<string> ExtractJsonPaths(string aiResponseText)
    {
        if (string.IsNullOrWhiteSpace(aiResponseText))
        {
            return [];
        }

        var candidates = new List<string> { aiResponseText };
        var fencedJson = ExtractFirstJsonCodeFence(aiResponseText);
        if (!string.IsNullOrWhiteSpace(fencedJson))
        {
            candidates.Add(fencedJson);
        }

        foreach (var candidate in candidates)
        {
            if (TryExtractPathsFromJson(candidate, out var paths) && paths.Count > 0)
            {
                return paths;
            }
        }

        // Regex fallback for prose. Example: "see $.work[0].highlights[2] and $.skills" yields
        // both paths; a name stops at any character other than a letter, digit or underscore.
        var matches = Regex.Matches(aiResponseText, @"\$\.[A-Za-z0-9_]+(?:\[\d+\])?(?:\.[A-Za-z0-9_]+(?:\[\d+\])?)*");
        return matches.Cast<Match>()
            .Select(match => match.Value)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Accepts a top-level string array, or an object with selectedPaths, paths or selected,
    /// checked in that order with names ignoring case. The first of these present as an array
    /// decides: an empty selectedPaths returns false without looking at paths. Any exception while
    /// reading is caught and reported as false.
    /// </summary>
    private static bool TryExtractPathsFromJson(string text, out IReadOnlyList<string> paths)
    {
        paths = Array.Empty<string>();
        if (!TryExtractJsonCandidate(text, out var jsonCandidate))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(jsonCandidate, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });

            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
            {
                paths = ExtractStringArray(root);
                return paths.Count > 0;
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (TryGetArrayProperty(root, "selectedPaths", out var selectedPathsArray))
            {
                paths = ExtractStringArray(selectedPathsArray);
                return paths.Count > 0;
            }

            if (TryGetArrayProperty(root, "paths", out var pathsArray))
            {
                paths = ExtractStringArray(pathsArray);
                return paths.Count > 0;
            }

            if (TryGetArrayProperty(root, "selected", out var selectedArray))
            {
                // Items here must be objects with a "path" string; plain strings are skipped in
                // this form, and duplicates are left for SelectByAiPaths to collapse.
                var values = new List<string>();
                foreach (var item in selectedArray.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object &&
                        TryGetStringProperty(item, "path", out var path) &&
                        !string.IsNullOrWhiteSpace(path))
                    {
                        values.Add(path.Trim());
                    }
                }

                paths = values;
                return paths.Count > 0;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Walks a path such as "$.work[1].highlights[0]": section "work" under the root, its child at
    /// index 1, that node's child with text "highlights", then that child's first child. Names
    /// match node text ignoring case; an unknown name, malformed token or out-of-range index gives
    /// null.
    /// </summary>
    private static TreeNode? ResolvePathToNode(TreeNode root, string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("$.", StringComparison.Ordinal))
        {
            return null;
        }

        // Splitting on '.' means node text with dots or spaces cannot be addressed, since each
        // token must be letters, digits or underscores with an optional [n].
        var tokens = path[2..]
            .Split('.', StringSplitOptions.RemoveEmptyEntries).Select(token => token.Trim()).Where(token => token.Length > 0).ToArray();

        if (tokens.Length == 0)
        {
            return null;
        }

        var firstMatch = Regex.Match(tokens[0], @"^(?<name>[A-Za-z0-9_]+)(?:\[(?<idx>\d+)\])?$");
        if (!firstMatch.Success)
        {
            return null;
        }

        // The first token matches only by exact text against the root's children; the "name:"
        // prefix rule of FindChildByPathToken applies to later tokens only.
        var sectionName = firstMatch.Groups["name"].Value;
        var section = root.Nodes
            .Cast<TreeNode>()
            .FirstOrDefault(node => string.Equals(node.Text, sectionName, StringComparison.OrdinalIgnoreCase));

        if (section is null)
        {
            return null;
        }

        TreeNode? current = section;
        if (firstMatch.Groups["idx"].Success)
        {
            // An [n] on the first token picks the section's n-th child by position.
            current = int.TryParse(firstMatch.Groups["idx"].Value, out var idx) && idx >= 0 && idx < section.Nodes.Count
                ? section.Nodes[idx]
                : null;

            if (current is null)
            {
                return null;
            }
        }

        for (var i = 1; i < tokens.Length; i++)
        {
            var match = Regex.Match(tokens[i], @"^(?<name>[A-Za-z0-9_]+)(?:\[(?<idx>\d+)\])?$");
            if (!match.Success)
            {
                return null;
            }

            var token = match.Groups["name"].Value;
            var next = FindChildByPathToken(current, token);
            if (next is null)
            {
                return null;
            }

            if (match.Groups["idx"].Success)
            {
                if (!int.TryParse(match.Groups["idx"].Value, out var idx) || idx < 0 || idx >= next.Nodes.Count)
                {
                    return null;
                }

                current = next.Nodes[idx];
            }
            else
            {
                current = next;
            }
        }

        return current;
    }

    /// <summary>
    /// Exact text wins over a prefix match. Otherwise a leaf whose text starts with the token and a
    /// colon matches, so token "email" finds a leaf "email: a value"; nodes with children never
    /// match by prefix.
    /// </summary>
    private static TreeNode? FindChildByPathToken(TreeNode parent, string token)
    {
        foreach (TreeNode child in parent.Nodes)
        {
            if (string.Equals(child.Text, token, StringComparison.OrdinalIgnoreCase))
            {
                return child;
            }
        }

        foreach (TreeNode child in parent.Nodes)
        {
            if (child.Nodes.Count == 0 &&
                child.Text.StartsWith(token + ":", StringComparison.OrdinalIgnoreCase))
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries, in order, JSON in the whole response or its first fenced block, then id and
    /// confidence pairs in loose text, then bare ids; the first source with any result wins.
    /// minConfidencePercent is clamped to 0..100, so 150 acts as 100 and -5 as 0.
    /// </summary>
    private static IEnumerable<NodeSelectionCandidate> ExtractNodeSelectionCandidates(string aiResponseText, int minConfidencePercent)
    {
        if (string.IsNullOrWhiteSpace(aiResponseText))
        {
            return [];
        }

        var normalizedThreshold = NormalizeConfidence(minConfidencePercent);
        var candidates = new List<string> { aiResponseText };
        var fencedJson = ExtractFirstJsonCodeFence(aiResponseText);
        if (!string.IsNullOrWhiteSpace(fencedJson))
        {
            candidates.Add(fencedJson);
        }

        foreach (var candidate in candidates)
        {
            if (TryExtractSelectionsFromJson(candidate, normalizedThreshold, out var values) && values.Count > 0)
            {
                return values;
            }
        }

        var looseSelectionList = ExtractNodeSelectionsFromLooseText(aiResponseText, normalizedThreshold);
        if (looseSelectionList.Count > 0)
        {
            return looseSelectionList;
        }

        // Last resort: bare node-/id- tokens carry no confidence, so the threshold is not applied
        // to them. Ids that the sources above dropped for a confidence below it stay out.
        var belowThreshold = candidates
            .SelectMany(candidate => TryExtractSelectionsFromJson(candidate, 0, out var all) ? all : [])
            .Concat(ExtractNodeSelectionsFromLooseText(aiResponseText, 0))
            .Select(selection => selection.Id)
            .ToList();
        // Tokens keep their text as found, so "ID-12" is passed on as written and alias expansion
        // happens at lookup; repeats collapse ignoring case, keeping the first.
        var idMatches = Regex.Matches(aiResponseText, @"\b(?:node|id)-\d+\b", RegexOptions.IgnoreCase);
        return idMatches.Cast<Match>()
            .Select(match => match.Value)
            .Where(id => !string.IsNullOrWhiteSpace(id) && !belowThreshold.Contains(id, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(id => new NodeSelectionCandidate(id, null))
            .ToList();
    }

    /// <summary>
    /// Mirrors TryExtractPathsFromJson for ids: a top-level array, or the first of selectedIds,
    /// matchedIds, ids, matchedResumeElements and selected present as an array, decides. If that
    /// array's items are all filtered out the result is false and later names are not tried.
    /// </summary>
    private static bool TryExtractSelectionsFromJson(string text, int minConfidencePercent, out IReadOnlyList<NodeSelectionCandidate> selections)
    {
        selections = Array.Empty<NodeSelectionCandidate>();
        if (!TryExtractJsonCandidate(text, out var jsonCandidate))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(jsonCandidate, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });

            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
            {
                selections = ExtractSelectionArray(root, minConfidencePercent);
                return selections.Count > 0;
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (TryGetArrayProperty(root, "selectedIds", out var selectedIdsArray))
            {
                selections = ExtractSelectionArray(selectedIdsArray, minConfidencePercent);
                return selections.Count > 0;
            }

            if (TryGetArrayProperty(root, "matchedIds", out var matchedIdsArray))
            {
                selections = ExtractSelectionArray(matchedIdsArray, minConfidencePercent);
                return selections.Count > 0;
            }

            if (TryGetArrayProperty(root, "ids", out var idsArray))
            {
                selections = ExtractSelectionArray(idsArray, minConfidencePercent);
                return selections.Count > 0;
            }

            if (TryGetArrayProperty(root, "matchedResumeElements", out var matchedArray))
            {
                selections = ExtractSelectionArray(matchedArray, minConfidencePercent);
                return selections.Count > 0;
            }

            if (TryGetArrayProperty(root, "selected", out var selectedArray))
            {
                selections = ExtractSelectionArray(selectedArray, minConfidencePercent);
                return selections.Count > 0;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Plain strings become ids with no confidence and skip the threshold; objects need an "id"
    /// string and are dropped only when a parsed confidence is below the threshold, so a missing or
    /// unreadable confidence keeps them.
    /// </summary>
    private static IReadOnlyList<NodeSelectionCandidate> ExtractSelectionArray(JsonElement array, int minConfidencePercent)
    {
        if (array.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<NodeSelectionCandidate>();
        }

        var values = new List<NodeSelectionCandidate>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var value = item.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    values.Add(new NodeSelectionCandidate(value.Trim(), null));
                }
                continue;
            }

            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (!TryGetStringProperty(item, "id", out var id) || string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            int? confidence = TryGetConfidenceProperty(item, "confidence", out var parsedConfidence) ? parsedConfidence : null;
            if (confidence.HasValue && confidence.Value < minConfidencePercent)
            {
                continue;
            }

            values.Add(new NodeSelectionCandidate(id.Trim(), confidence));
        }

        // Repeated ids, compared ignoring case, collapse to one entry placed where the id first
        // appeared, preferring an entry with a confidence and then the highest. Example:
        // [{"id":"node-3","confidence":0.4}, "node-3", {"id":"NODE-3","confidence":80}] yields
        // NODE-3 with 80.
        return values
            .GroupBy(v => v.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.Confidence.HasValue).ThenByDescending(x => x.Confidence ?? int.MinValue).First())
            .ToList();
    }

    /// <summary>
    /// Applied both to thresholds and to parsed confidences, so a threshold of 0 never filters
    /// anything out.
    /// </summary>
    private static int NormalizeConfidence(int confidence)
    {
        return Math.Max(0, Math.Min(100, confidence));
    }

    /// <summary>
    /// Non-string items and blank strings are skipped; values are trimmed and deduplicated ignoring
    /// case, keeping the first.
    /// </summary>
    private static IReadOnlyList<string> ExtractStringArray(JsonElement array)
    {
        if (array.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var values = new List<string>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var value = item.GetString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value.Trim());
            }
        }

        return values.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Finds the first ``` or ```json fence, in any case, whose body starts with { or [ and ends
    /// with the same kind of closer just before optional whitespace and the closing fence, and
    /// returns that body without the fence.
    /// </summary>
    private static string? ExtractFirstJsonCodeFence(string text)
    {
        var fenced = Regex.Match(
            text,
            @"```(?:json)?\s*(\{[\s\S]*?\}|\[[\s\S]*?\])\s*```",
            RegexOptions.IgnoreCase);

        if (!fenced.Success)
        {
            return null;
        }

        return fenced.Groups[1].Value;
    }

    /// <summary>
    /// Finds the first balanced {...} or [...] in the text that parses as JSON, skipping prose
    /// before it. A start that never balances, or balances around prose such as "[see below]", is
    /// abandoned and the scan resumes one character later.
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

        // When the text itself opens with a bracket, that block is tried first; if that bracket
        // never closes, the method returns false at once and the later scan does not run, so "{
        // draft [1,2]" yields nothing.
        if (IsJsonContainerStart(trimmed[0]))
        {
            if (!TryFindJsonDocumentEnd(trimmed, 0, out var endIndex))
            {
                return false;
            }

            jsonCandidate = trimmed[..(endIndex + 1)];
            if (IsJson(jsonCandidate))
            {
                return true;
            }
        }

        var searchStart = FindNextJsonContainerStart(trimmed, 0);
        while (searchStart >= 0)
        {
            if (TryFindJsonDocumentEnd(trimmed, searchStart, out var endIndex) && IsJson(trimmed[searchStart..(endIndex + 1)]))
            {
                jsonCandidate = trimmed[searchStart..(endIndex + 1)];
                return true;
            }

            searchStart = FindNextJsonContainerStart(trimmed, searchStart + 1);
        }

        return false;
    }

    /// <summary>
    /// Uses the same lenient options as the readers, trailing commas and skipped comments, so a
    /// block accepted here parses the same way later.
    /// </summary>
    private static bool IsJson(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions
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
    /// Matches brackets with a stack and ignores any inside double-quoted strings, honoring
    /// backslash escapes. Returns the index of the closer that empties the stack; a mismatched
    /// closer or running out of text gives false. Example: in {"a":"}]"} the quoted "}]" is skipped
    /// and the end is the final brace.
    /// </summary>
    private static bool TryFindJsonDocumentEnd(string text, int startIndex, out int endIndex)
    {
        endIndex = -1;
        if (string.IsNullOrEmpty(text) || startIndex < 0 || startIndex >= text.Length)
        {
            return false;
        }

        var startChar = text[startIndex];
        if (!IsJsonContainerStart(startChar))
        {
            return false;
        }

        var expectedClosers = new Stack<char>();
        expectedClosers.Push(startChar == '{' ? '}' : ']');

        var inString = false;
        var escaped = false;
        for (var i = startIndex + 1; i < text.Length; i++)
        {
            var ch = text[i];

            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (ch == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (ch == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (ch == '"')
            {
                inString = true;
                continue;
            }

            if (ch == '{')
            {
                expectedClosers.Push('}');
                continue;
            }

            if (ch == '[')
            {
                expectedClosers.Push(']');
                continue;
            }

            if (ch == '}' || ch == ']')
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
    /// Returns the index of the next { or [ at or after fromIndex, or -1 when there is none.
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

    private static bool IsJsonContainerStart(char c)
    {
        return c == '[' || c == '{';
    }

    /// <summary>
    /// Only an array value counts; a property of another kind is treated as absent.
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
    /// Only a JSON string counts; on false, value is null despite the non-nullable type, so callers
    /// must check the result first.
    /// </summary>
    private static bool TryGetStringProperty(JsonElement obj, string propertyName, out string value)
    {
        if (TryGetPropertyIgnoreCase(obj, propertyName, out var prop) && prop.ValueKind == JsonValueKind.String)
        {
            value = prop.GetString()!;
            return true;
        }

        value = null!;
        return false;
    }

    /// <summary>
    /// Reports false when the property is absent or cannot be read as a number, which leaves the
    /// caller's confidence null rather than zero.
    /// </summary>
    private static bool TryGetConfidenceProperty(JsonElement obj, string propertyName, out int confidencePercent)
    {
        confidencePercent = 0;

        if (!TryGetPropertyIgnoreCase(obj, propertyName, out var prop))
        {
            return false;
        }

        if (TryParseConfidenceToken(prop, out var confidenceRaw))
        {
            confidencePercent = NormalizeConfidence(ToConfidencePercent(confidenceRaw));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string with an optional trailing %, parsed with the
    /// invariant culture first and then the current one. Example: "0,9" fails invariant parsing,
    /// since NumberStyles.Float allows no thousands separators, and reads as 0.9 under a culture
    /// with a comma decimal.
    /// </summary>
    private static bool TryParseConfidenceToken(JsonElement prop, out double value)
    {
        value = 0;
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
    /// Values up to 1 are read as fractions and scaled by 100, larger ones as percents already.
    /// Examples: 0.5 gives 50, 1 gives 100, 1.5 gives 2, 75 gives 75, and -0.3 gives -30 before the
    /// caller clamps it to 0. A stripped % sign does not change this, so "0.5%" also gives 50.
    /// </summary>
    private static int ToConfidencePercent(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0;
        }

        return (int)Math.Round(value <= 1 ? value * 100 : value, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Regex-based reading for responses whose JSON does not parse. Two passes feed one list: an id
    /// followed within 120 characters by a "confidence" or "score" key, then, for each bare id, the
    /// first confidence or score key, quoted or not, with : or =, in the next 500 characters. Only
    /// ids with a readable confidence at or above the threshold are kept.
    /// </summary>
    private static IReadOnlyList<NodeSelectionCandidate> ExtractNodeSelectionsFromLooseText(string text, int minConfidencePercent)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<NodeSelectionCandidate>();
        }

        var candidates = new List<NodeSelectionCandidate>();
        var pairMatches = Regex.Matches(
            text,
            @"(?is)(""id""\s*:\s*""(?<id>(?:node|id)-\d+)""|(?<id2>(?:node|id)-\d+)).{0,120}?(""confidence""|""score"")\s*:\s*(?<conf>-?\d+(?:[.,]\d+)?%?)",
            RegexOptions.IgnoreCase);

        foreach (Match match in pairMatches)
        {
            // The quoted alternative fills group id and the bare one fills id2; only one branch
            // matches per hit.
            var id = match.Groups["id"].Success ? match.Groups["id"].Value : match.Groups["id2"].Value;
            var confidenceRaw = match.Groups["conf"].Value;
            if (string.IsNullOrWhiteSpace(id) || !TryParseConfidenceRaw(confidenceRaw, out var confidence) || confidence < minConfidencePercent)
            {
                continue;
            }

            candidates.Add(new NodeSelectionCandidate(id.Trim(), confidence));
        }

        // Fallback: pair each explicit ID with nearest following confidence token when JSON syntax is invalid.
        foreach (Match idMatch in Regex.Matches(text, @"\b(?:node|id)-\d+\b", RegexOptions.IgnoreCase))
        {
            if (!idMatch.Success || string.IsNullOrWhiteSpace(idMatch.Value))
            {
                continue;
            }

            var id = idMatch.Value.Trim();
            // The window starts right after the id, and the first key found in it is used even if
            // another id lies between, so two ids can share one confidence. An id at the very end
            // of the text has no window and is skipped.
            var windowStart = idMatch.Index + idMatch.Length;
            var windowLength = Math.Min(500, text.Length - windowStart);
            if (windowLength <= 0)
            {
                continue;
            }

            var tail = text.Substring(windowStart, windowLength);
            var confidenceMatch = Regex.Match(
                tail,
                @"(?is)(?:""confidence""|""score""|\bconfidence\b|\bscore\b)\s*[:=]\s*(?<conf>-?\d+(?:[.,]\d+)?%?)",
                RegexOptions.IgnoreCase);

            if (!confidenceMatch.Success || !TryParseConfidenceRaw(confidenceMatch.Groups["conf"].Value, out var confidence))
            {
                continue;
            }

            if (confidence < minConfidencePercent)
            {
                continue;
            }

            candidates.Add(new NodeSelectionCandidate(id, confidence));
        }

        // Both passes may report the same id; ids compare ignoring case and the highest confidence
        // wins, at the position the id first appeared. Every entry here has a confidence, so the
        // first ordering key never separates them.
        return candidates
            .GroupBy(v => v.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.Confidence is not null)
                .ThenByDescending(x => x.Confidence ?? int.MinValue)
                .First())
            .ToList();
    }

    /// <summary>
    /// Unlike TryParseConfidenceToken, a comma is always read as a decimal point and only the
    /// invariant culture is used. Example: "0,75" gives 75 and "82%" gives 82.
    /// </summary>
    private static bool TryParseConfidenceRaw(string raw, out int confidencePercent)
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
    /// Linear scan; when several names differ only in case, the first in document order is
    /// returned.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement obj, string propertyName, out JsonElement value)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (!string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            value = prop.Value;
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Keyword fallback over level-2 nodes, skipping those whose FullPath is in excludePaths,
    /// ignoring case, and all nodes under a section titled "basics". Each node scores one point per
    /// distinct keyword found in its subtree text; scored nodes come first by score, then text, and
    /// if none scores the first nodes in tree order are returned.
    /// </summary>
    private static TreeNode[] SelectTopLevel2Nodes(
        TreeView leftTree,
        string jobAdText,
        string aiResponseText,
        int maxNodes,
        IEnumerable<string>? excludePaths = null)
    {
        if (leftTree.Nodes.Count == 0 || maxNodes <= 0)
        {
            return Array.Empty<TreeNode>();
        }

        var root = leftTree.Nodes[0];
        var excluded = new HashSet<string>(excludePaths ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var level2Nodes = EnumerateLevel2Nodes(root)
            .Where(node => !excluded.Contains(node.FullPath))
            .ToArray();
        if (level2Nodes.Length == 0)
        {
            return Array.Empty<TreeNode>();
        }

        // Keywords from both texts merge ignoring case, so "Python" in the job ad and "python" in
        // the response count once. Example: "Senior Python developer with Docker" gives Senior,
        // Python, developer, with, Docker; a node whose subtree reads "Backend developer: Python,
        // Django" scores 2.
        var keywords = ExtractKeywords(jobAdText)
            .Concat(ExtractKeywords(aiResponseText))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (keywords.Length == 0)
        {
            return level2Nodes.Take(Math.Min(maxNodes, level2Nodes.Length)).ToArray();
        }

        var scored = level2Nodes
            .Select(node => new
            {
                Node = node,
                Score = ScoreLevel2Node(node, keywords)
            })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Node.Text, StringComparer.CurrentCultureIgnoreCase)
            .Take(Math.Min(maxNodes, level2Nodes.Length))
            .Select(x => x.Node)
            .ToArray();

        return scored.Length > 0
            ? scored
            : level2Nodes.Take(Math.Min(maxNodes, level2Nodes.Length)).ToArray();
    }

    /// <summary>
    /// Yields the children of each section under the root in tree order, skipping a section titled
    /// "basics" in any case; the Level check holds these to depth 2, which relies on the root being
    /// a top-level node.
    /// </summary>
    private static IEnumerable<TreeNode> EnumerateLevel2Nodes(TreeNode root)
    {
        foreach (TreeNode section in root.Nodes)
        {
            if (string.Equals(section.Text, "basics", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (TreeNode child in section.Nodes)
            {
                if (child.Level == 2)
                {
                    yield return child;
                }
            }
        }
    }

    /// <summary>
    /// Climbs parents until depth 2. A node at depth 0 or 1, the root or a section, has no level-2
    /// ancestor and gives null, so such AI matches are dropped.
    /// </summary>
    private static TreeNode? GetLevel2Ancestor(TreeNode node)
    {
        var current = node;
        while (current is not null && current.Level > 2)
        {
            current = current.Parent;
        }

        return current?.Level == 2 ? current : null;
    }

    /// <summary>
    /// Counts keywords, not occurrences, and matches substrings: "java" also scores on
    /// "javascript". Keywords shorter than four characters after lowercasing are ignored.
    /// </summary>
    private static int ScoreLevel2Node(TreeNode node, IReadOnlyList<string> keywords)
    {
        var text = BuildNodeText(node).ToLowerInvariant();
        var score = 0;

        foreach (var keyword in keywords)
        {
            var key = keyword.ToLowerInvariant();
            if (key.Length < 4)
            {
                continue;
            }

            if (text.Contains(key, StringComparison.Ordinal))
            {
                score++;
            }
        }

        return score;
    }

    /// <summary>
    /// Same counting as ScoreLevel2Node, applied to a whole section's subtree.
    /// </summary>
    private static int ScoreSection(TreeNode section, IReadOnlyList<string> keywords)
    {
        var text = BuildNodeText(section).ToLowerInvariant();
        var score = 0;

        foreach (var keyword in keywords)
        {
            var key = keyword.ToLowerInvariant();
            if (key.Length < 4)
            {
                continue;
            }

            if (text.Contains(key, StringComparison.Ordinal))
            {
                score++;
            }
        }

        return score;
    }

    /// <summary>
    /// Depth-first, parent text before its children, joined with spaces so words from adjacent
    /// nodes do not run together.
    /// </summary>
    private static string BuildNodeText(TreeNode node)
    {
        var parts = new List<string> { node.Text };
        foreach (TreeNode child in node.Nodes)
        {
            parts.Add(BuildNodeText(child));
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Yields runs of four or more letters, decimal digits or hyphens, duplicates included.
    /// Example: "full-stack Node.js" gives "full-stack" and "Node"; "js" is too short and "C#"
    /// splits into a single letter.
    /// </summary>
    private static IEnumerable<string> ExtractKeywords(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        var matches = Regex.Matches(text, @"[\p{L}\p{Nd}\-]{4,}");
        foreach (Match match in matches)
        {
            if (match.Success)
            {
                yield return match.Value;
            }
        }
    }

    /// <summary>
    /// Confidence is set only for AiId results whose id came with a readable confidence; AiPath and
    /// FallbackRanking results always carry null. Node is always the level-2 node, not the exact
    /// node the AI named.
    /// </summary>
    public sealed record SelectedNodeResult(
        TreeNode Node,
        int? Confidence,
        AiSelectionSource Source);

    /// <summary>
    /// Members follow the order in which the stages fill the result.
    /// </summary>
    public enum AiSelectionSource
    {
        AiId,
        AiPath,
        FallbackRanking
    }

    /// <summary>
    /// An id as the response wrote it, trimmed, with its 0..100 confidence, or null when none was
    /// given.
    /// </summary>
    private sealed record NodeSelectionCandidate(string Id, int? Confidence);
}
