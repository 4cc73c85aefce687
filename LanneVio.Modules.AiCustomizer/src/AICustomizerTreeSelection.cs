/*
 * Selects tree nodes relevant to a job ad by way of a catalog snapshot of the tree. SelectTopNodes
 * just drops the metadata from SelectTopNodesWithMetadata. That method can take a caller map of
 * ids to nodes and translates it into aliases that point at the catalog id of each node's level-2
 * ancestor. It then lets the selection engine choose and maps the ids back to nodes.
 * SelectTopSections skips the catalog and ranks only the direct children of the first root node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace LanneVio.Modules.AiCustomizer;

public static class AICustomizerTreeSelection
{
    public static IReadOnlyList<TreeNode> SelectTopNodes(
        TreeView leftTree,
        string jobAdText,
        string aiResponseText,
        int maxSections,
        int minConfidencePercent = 0,
        IReadOnlyDictionary<string, TreeNode>? idToNodeMap = null)
    {
        var nodes = new List<TreeNode>();
        // Output order follows the metadata results one for one.
        nodes.AddRange(SelectTopNodesWithMetadata(
                leftTree,
                jobAdText,
                aiResponseText,
                maxSections,
                minConfidencePercent,
                idToNodeMap)
            .Select(item => item.Node));

        return nodes;
    }

    public static IReadOnlyList<SelectedNodeResult> SelectTopNodesWithMetadata(
        TreeView leftTree,
        string jobAdText,
        string aiResponseText,
        int maxSections,
        int minConfidencePercent = 0,
        IReadOnlyDictionary<string, TreeNode>? idToNodeMap = null)
    {
        var snapshot = AICustomizerNodeCatalog.Build(leftTree);

        // Build idAliases by converting idToNodeMap TreeNodes to Level-2 ancestor keys using reverse lookup
        var idAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (idToNodeMap is not null)
        {
            // Create reverse lookup: TreeNode -> Catalog Id
            var nodeToId = snapshot.NodesById.ToDictionary(pair => pair.Value, pair => pair.Key);

            // Convert idToNodeMap to catalog-level mapping
            foreach (var kvp in idToNodeMap)
            {
                var level2Ancestor = AICustomizerNodeCatalog.GetLevel2Ancestor(kvp.Value);
                // Entries whose node has no level-2 ancestor, or whose ancestor is not in the
                // catalog, are dropped without notice.
                if (level2Ancestor != null && nodeToId.TryGetValue(level2Ancestor, out var catalogId))
                {
                    // Keys compare case-insensitively, so "Skills" and "skills" share one slot and
                    // the later entry wins.
                    idAliases[kvp.Key] = catalogId;
                }
            }
        }

        var results = new List<SelectedNodeResult>();
        // Null goes through when no map was given. A map with no resolvable entries still passes
        // an empty alias dictionary.
        results.AddRange(AICustomizerSelectionEngine.SelectTopItems(
                snapshot.Catalog,
                jobAdText,
                aiResponseText,
                maxSections,
                minConfidencePercent,
                idToNodeMap is null ? null : idAliases)
            .Select(item => new SelectedNodeResult(
                snapshot.NodesById[item.Id],
                item.Confidence,
                item.Source)));

        return results;
    }

    public static IReadOnlyList<TreeNode> SelectTopSections(
        TreeView leftTree,
        string jobAdText,
        string aiResponseText,
        int maxSections)
    {
        ArgumentNullException.ThrowIfNull(leftTree);
        // An empty tree or a non-positive limit returns an empty array without ranking anything.
        if (leftTree.Nodes.Count == 0 || maxSections <= 0)
        {
            return Array.Empty<TreeNode>();
        }

        // Only the first root's direct children count, and deeper nodes and other roots are
        // ignored.
        var sections = leftTree.Nodes[0].Nodes.Cast<TreeNode>().ToArray();
        // The child index serves as both the id suffix and Order, so the third child becomes
        // "section-2" with Order 2.
        var items = sections.Select((node, index) => new AICustomizerCatalogItem(
            $"section-{index}",
            "$." + node.Text,
            node.Text,
            AICustomizerNodeCatalog.BuildNodeText(node),
            index,
            node.Text,
            null));

        var ranked = AICustomizerSelectionEngine.RankItems(items, jobAdText, aiResponseText, maxSections);
        var nodes = new List<TreeNode>();
        // Order is used as an index into sections, which depends on it staying equal to the array
        // position set above.
        nodes.AddRange(ranked.Select(item => sections[item.Order]));

        return nodes;
    }

    /// <summary>
    /// Confidence may be null, so callers must not assume every selection has a score.
    /// </summary>
    public sealed record SelectedNodeResult(
        TreeNode Node,
        int? Confidence,
        AICustomizerSelectionEngine.AiSelectionSource Source);
}
