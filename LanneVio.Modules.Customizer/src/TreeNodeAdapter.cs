/*
 * Converts between TreeNode subtrees and TextTreeNode subtrees by recursion, carrying each node's
 * text and string tag in both directions.
 */
using LanneVio.Document;

namespace LanneVio.Modules.Customizer;

internal static class TreeNodeAdapter
{
    public static TextTreeNode ToText(TreeNode node)
    {
        // A Tag that is not a string becomes null here, so it is lost after ToText followed by
        // AppendChildren.
        var textNode = new TextTreeNode(node.Text, node.Tag as string);
        foreach (TreeNode child in node.Nodes)
            textNode.Children.Add(ToText(child));
        return textNode;
    }

    public static void AppendChildren(TreeNode parent, TextTreeNode source)
    {
        foreach (var child in source.Children)
        {
            var node = new TreeNode(child.Text) { Tag = child.Tag };
            parent.Nodes.Add(node);
            // Only the children of source are added, never source itself, so the caller passes the
            // node that stands for it.
            AppendChildren(node, child);
        }
    }
    /// <summary>
    /// A string Tag wins over display text: Text "A" with Tag "b" gives "b".
    /// </summary>
    public static string TextOf(TreeNode node) => node.Tag as string ?? node.Text;
}
