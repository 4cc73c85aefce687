/*
 * Places a dragged node into an editable tree by its depth. A root replaces the whole tree, and a
 * depth-one section replaces any section with the same text under the matching root. Anything
 * deeper is cloned into the matching section, at a position chosen by its start date. Missing
 * roots and sections are created on demand, and trial-mode options cap the number of depth-one
 * nodes.
 */
namespace LanneVio.Document;

public enum DropOutcome
{
    TrialLimitReached,
    Replaced,
    SectionPlaced,
    ItemInserted,
    ItemAlreadyPresent,
    /// <summary>
    /// These aliases share the values of Replaced and ItemInserted, so they compare equal to them
    /// and cannot appear as separate switch cases.
    /// </summary>
    PromotedToRoot = Replaced,
    AddedOneDeeper = ItemInserted
}

public static class RightTreeDrop
{
    public static DropResult<TNode> Drop<TNode>(IEditableTree<TNode> tree, TNode dragged, DropOptions options)
        where TNode : class
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(dragged);

        TNode? draggedParent = tree.ParentOf(dragged);
        TNode? grandParent = draggedParent is null ? null : tree.ParentOf(draggedParent);
        int draggedLevel = LevelOf(tree, dragged);
        // Root text is the node's own text at level 0 and otherwise its grandparent's, which is
        // null at level 1. Section text comes from the node itself at level 1 and otherwise from
        // its parent.
        string? rootText = draggedLevel == 0 ? tree.TextOf(dragged) : grandParent is null ? null : tree.TextOf(grandParent);
        string? sectionText = draggedLevel == 1 ? tree.TextOf(dragged) : draggedParent is null ? null : tree.TextOf(draggedParent);

        if (draggedLevel == 0)
        {
            // The test is strictly greater because every child of the dragged root becomes a
            // depth-one node of the tree.
            if (options.IsTrialMode && tree.ChildrenOf(dragged).Count > options.MaxLevel1NodesInTrial)
                return new DropResult<TNode>(DropOutcome.TrialLimitReached, null);

            tree.Clear();
            return new DropResult<TNode>(DropOutcome.Replaced, tree.AddClone(null, dragged));
        }

        string actualRootText = rootText ?? "resume";
        // FindByText also searches descendants, so a deeper node carrying the root text can be
        // returned as the parent.
        TNode parent = FindByText(tree, tree.ChildrenOf(null), actualRootText) ?? tree.AddChild(null, actualRootText);

        if (draggedLevel == 1)
        {
            TNode? existingSection = FindByText(tree, tree.ChildrenOf(parent), sectionText);
            // Replacing an existing section does not raise the count, so the limit only blocks new
            // sections.
            if (options.IsTrialMode && existingSection is null && CountLevel1Nodes(tree) >= options.MaxLevel1NodesInTrial)
                return new DropResult<TNode>(DropOutcome.TrialLimitReached, null);

            if (existingSection is not null)
                tree.Remove(existingSection);

            return new DropResult<TNode>(DropOutcome.SectionPlaced, tree.AddClone(parent, dragged));
        }

        TNode section = FindByText(tree, tree.ChildrenOf(parent), sectionText)
            ?? tree.AddChild(parent, sectionText!);
        TNode? inserted = InsertItem(tree, section, dragged);
        return new DropResult<TNode>(inserted is null ? DropOutcome.ItemAlreadyPresent : DropOutcome.ItemInserted, inserted);
    }

    public static TNode? InsertItem<TNode>(IEditableTree<TNode> tree, TNode level1Node, TNode dragged)
        where TNode : class
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(level1Node);
        ArgumentNullException.ThrowIfNull(dragged);

        string draggedStartDate = GetStartDate(tree, dragged);
        IReadOnlyList<TNode> siblings = tree.ChildrenOf(level1Node);
        var existingStartDates = new List<string>();
        existingStartDates.AddRange(siblings.Select(sibling => GetStartDate(tree, sibling)));
        int index = StartDateOrdering.GetInsertIndex(new ReadonlyStringList(existingStartDates), draggedStartDate);

        // Duplicates are matched by text anywhere below the section, and they yield null instead
        // of a second clone.
        if (FindByText(tree, siblings, tree.TextOf(dragged)) is not null)
            return null;

        return tree.InsertClone(level1Node, index, dragged);
    }

    public static TNode? FindByText<TNode>(IEditableTree<TNode> tree, IEnumerable<TNode> nodes, string? text)
        where TNode : class
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(nodes);

        foreach (TNode node in nodes)
        {
            // The search is depth-first pre-order: each node is tested before its children, and
            // the first match wins.
            if (tree.TextOf(node) == text)
                return node;

            TNode? child = FindByText(tree, tree.ChildrenOf(node), text);
            if (child is not null)
                return child;
        }

        return null;
    }

    public static int CountLevel1Nodes<TNode>(IEditableTree<TNode> tree) where TNode : class
    {
        ArgumentNullException.ThrowIfNull(tree);

        int count = 0;
        foreach (TNode section in tree.ChildrenOf(null))
            count += tree.ChildrenOf(section).Count;

        return count;
    }

    internal static int LevelOf<TNode>(IReadableTree<TNode> tree, TNode node) where TNode : class
    {
        int level = 0;
        // Counts ancestors, so a root is level 0 and its child is level 1.
        for (TNode? parent = tree.ParentOf(node); parent is not null; parent = tree.ParentOf(parent))
            level++;
        return level;
    }

    private static string GetStartDate<TNode>(IEditableTree<TNode> tree, TNode node) where TNode : class
        => StartDateOrdering.GetStartDate(tree.ChildrenOf(node).Select(tree.EffectiveTextOf));
}
