/*
 * Exposes a TreeNode hierarchy through the read-only tree interface, using one shared stateless
 * instance.
 */
using LanneVio.Document;

namespace LanneVio.Modules.Customizer;

internal class TreeNodeReader : IReadableTree<TreeNode>
{
    public static TreeNodeReader Instance { get; } = new();

    public string TextOf(TreeNode node) => node.Text;
    /// <summary>
    /// TextOf gives display text, while this prefers a string Tag.
    /// </summary>
    public string EffectiveTextOf(TreeNode node) => TreeNodeAdapter.TextOf(node);
    public TreeNode? ParentOf(TreeNode node) => node.Parent;

    /// <summary>
    /// A node alone cannot reach the top-level nodes, so a null parent throws; TreeViewEditableTree
    /// overrides this.
    /// </summary>
    public virtual IReadOnlyList<TreeNode> ChildrenOf(TreeNode? parent) =>
        parent is not null ? [.. parent.Nodes.Cast<TreeNode>()]
            : throw new NotSupportedException(
                "The top-level nodes belong to a TreeView; use TreeViewEditableTree.");

    public int ChildCountOf(TreeNode node) => node.Nodes.Count;
}
