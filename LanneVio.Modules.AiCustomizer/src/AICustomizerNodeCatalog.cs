/*
 * Flattens a WinForms option tree into catalog entries, each holding a sequential id, a
 * JSON-path-like locator, its section name and the space-joined text of its subtree. Build walks
 * every section under the first root node, while BuildFromLevel2Nodes takes any set of nodes and
 * climbs each one to its level-2 option. Either result feeds BuildIdMap for id lookup and ToJson
 * for a serialized view. Numbering restarts at 1 on each call, so ids only match within one build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace LanneVio.Modules.AiCustomizer;

internal static class AICustomizerNodeCatalog
{
    public static IReadOnlyList<NodeCatalogItem> Build(TreeView leftTree)
    {
        if (leftTree.Nodes.Count == 0)
        {
            return Array.Empty<NodeCatalogItem>();
        }

        TreeNode root = leftTree.Nodes[0];
        List<NodeCatalogItem> items = [];
        int ordinal = 1;

        foreach (TreeNode section in root.Nodes)
        {
            // Sections named "basics" in any letter case are left out entirely.
            if (string.Equals(section.Text, "basics", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            for (int idx = 0; idx < section.Nodes.Count; idx++)
            {
                TreeNode node = section.Nodes[idx];
                if (node.Level != 2)
                {
                    continue;
                }

                // The id counts only kept entries, while the path uses the position within the
                // section, e.g. the third entry overall might be "node-0003" with path
                // "$.colors[1]".
                string id = $"node-{ordinal:D4}";
                string path = $"$.{section.Text}[{idx}]";
                string nodeText = BuildNodeText(node);
                items.Add(new NodeCatalogItem(id, path, section.Text, nodeText, node));
                ordinal++;
            }
        }

        return items;
    }

    public static IReadOnlyList<NodeCatalogItem> BuildFromLevel2Nodes(IEnumerable<TreeNode> level2Nodes)
    {
        if (level2Nodes is null)
        {
            return Array.Empty<NodeCatalogItem>();
        }

        List<NodeCatalogItem> items = [];
        HashSet<string> dedup = new(StringComparer.OrdinalIgnoreCase);
        int ordinal = 1;

        foreach (TreeNode optionNode in level2Nodes)
        {
            if (optionNode is null)
            {
                continue;
            }

            TreeNode node = optionNode;
            // A deeper descendant is replaced by its level-2 ancestor, so selecting a grandchild
            // catalogs its whole option.
            while (node.Parent is not null && node.Level > 2)
            {
                node = node.Parent;
            }

            // Nodes at level 0 or 1 reach here unchanged and are dropped.
            if (node.Level != 2 || node.Parent is null)
            {
                continue;
            }

            string section = node.Parent.Text;
            int optionIndex = node.Index;
            // Several descendants of one option map to the same key, so that option yields only
            // one entry.
            string key = $"{section}|{optionIndex}";
            if (!dedup.Add(key))
            {
                continue;
            }

            string id = $"node-{ordinal:D4}";
            string path = $"$.{section}[{optionIndex}]";
            string text = BuildNodeText(node);
            items.Add(new NodeCatalogItem(id, path, section, text, node));
            ordinal++;
        }

        return items;
    }

    public static IReadOnlyDictionary<string, TreeNode> BuildIdMap(IReadOnlyList<NodeCatalogItem> items)
    {
        Dictionary<string, TreeNode> map = new(StringComparer.OrdinalIgnoreCase);
        foreach (NodeCatalogItem item in items)
        {
            // A repeated id overwrites the earlier node.
            map[item.Id] = item.Node;
        }

        return map;
    }

    public static string ToJson(IReadOnlyList<NodeCatalogItem> items)
    {
        // The TreeNode reference is left out of the payload, so only plain strings are serialized.
        var payload = items.Select(item => new
        {
            id = item.Id,
            path = item.Path,
            section = item.Section,
            text = item.Text
        }).ToArray();

        return JsonSerializer.Serialize(payload);
    }

    private static string BuildNodeText(TreeNode node)
    {
        // Pre-order and recursive, e.g. "A" with children "B" (child "C") and "D" gives "A B C D".
        List<string> parts = [node.Text];
        foreach (TreeNode child in node.Nodes)
        {
            parts.Add(BuildNodeText(child));
        }

        return string.Join(" ", parts);
    }

    internal sealed record NodeCatalogItem(string Id, string Path, string Section, string Text, TreeNode Node);
}
