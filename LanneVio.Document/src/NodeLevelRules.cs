namespace LanneVio.Document;

/// <summary>
/// Which nodes may be dragged, removed or edited, by level; children of "basics" follow their own
/// levels.
/// </summary>
public static class NodeLevelRules
{
    /// <summary>
    /// A root may be dragged only when allowRoot is true. Other nodes need an allowed level, and
    /// outside "basics" with allowRoot true they must have children.
    /// </summary>
    public static bool CanDrag<TNode>(IReadableTree<TNode> tree, TNode node, bool allowRoot,
        int[] allowedLevels, int[] allowedLevelsInBasics) where TNode : class
    {
        TNode? parent = tree.ParentOf(node);
        if (parent is null)
            return allowRoot;
        if (IsInBasics(tree, parent))
            return allowedLevelsInBasics.Contains(RightTreeDrop.LevelOf(tree, node));
        return allowedLevels.Contains(RightTreeDrop.LevelOf(tree, node)) && (!allowRoot || tree.ChildCountOf(node) > 0);
    }

    /// <summary>A root is never removed.</summary>
    public static bool CanRemove<TNode>(IReadableTree<TNode> tree, TNode node,
        int[] allowedLevels, int[] allowedLevelsInBasics) where TNode : class =>
        IsAllowed(tree, node, allowedLevels, allowedLevelsInBasics);

    /// <summary>A root is never edited.</summary>
    public static bool IsEditable<TNode>(IReadableTree<TNode> tree, TNode node,
        int[] editableLevels, int[] editableLevelsInBasics) where TNode : class =>
        IsAllowed(tree, node, editableLevels, editableLevelsInBasics);

    private static bool IsAllowed<TNode>(IReadableTree<TNode> tree, TNode node,
        int[] levels, int[] levelsInBasics) where TNode : class
    {
        TNode? parent = tree.ParentOf(node);
        if (parent is null)
            return false;
        return (IsInBasics(tree, parent) ? levelsInBasics : levels).Contains(RightTreeDrop.LevelOf(tree, node));
    }

    private static bool IsInBasics<TNode>(IReadableTree<TNode> tree, TNode parent) where TNode : class =>
        string.Equals(tree.TextOf(parent), "basics", StringComparison.CurrentCultureIgnoreCase);
}
