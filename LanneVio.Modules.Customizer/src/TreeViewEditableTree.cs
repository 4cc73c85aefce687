/*
 * Adapts a whole TreeView to IEditableTree, where a null parent means the view's top-level Nodes
 * collection; read methods come from TreeNodeReader.
 */
using LanneVio.Document;

namespace LanneVio.Modules.Customizer;

internal sealed class TreeViewEditableTree(TreeView tree)
    : TreeNodeReader, IEditableTree<TreeNode>
{
    private readonly TreeView _tree = tree;

    /// <summary>
    /// Unlike the base, a null parent lists the root nodes instead of throwing.
    /// </summary>
    public override IReadOnlyList<TreeNode> ChildrenOf(TreeNode? parent) =>
        [.. (parent is null ? _tree.Nodes : parent.Nodes).Cast<TreeNode>()];

    public void Clear() => _tree.Nodes.Clear();

    public TreeNode AddChild(TreeNode? parent, string text) =>
        (parent is null ? _tree.Nodes : parent.Nodes).Add(text);

    public TreeNode AddClone(TreeNode? parent, TreeNode source)
    {
        // The clone is added rather than source, so source keeps its place in its own collection.
        var clone = (TreeNode)source.Clone();
        (parent is null ? _tree.Nodes : parent.Nodes).Add(clone);
        return clone;
    }

    /// <summary>
    /// Needs a non-null parent; index follows Nodes.Insert, so 0 puts the clone first.
    /// </summary>
    public TreeNode InsertClone(TreeNode parent, int index, TreeNode source)
    {
        var clone = (TreeNode)source.Clone();
        parent.Nodes.Insert(index, clone);
        return clone;
    }

    /// <summary>
    /// Detaches node from whichever collection holds it.
    /// </summary>
    public void Remove(TreeNode node) => node.Remove();
}
