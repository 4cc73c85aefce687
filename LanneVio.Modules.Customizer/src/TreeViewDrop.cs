/*
 * Drops a dragged node onto the right-hand TreeView by wrapping it for RightTreeDrop, then expands
 * nodes so the result is visible.
 */
using LanneVio.Document;

namespace LanneVio.Modules.Customizer;

public static class TreeViewDrop
{
    public static DropResult<TreeNode> Apply(TreeView rightTree, TreeNode dragged,
            bool isTrialMode, int maxLevel1NodesInTrial)
    {
        ArgumentNullException.ThrowIfNull(rightTree);
        ArgumentNullException.ThrowIfNull(dragged);
        // Trial mode and the level-1 limit reach RightTreeDrop only through DropOptions.
        var result = RightTreeDrop.Drop(new TreeViewEditableTree(rightTree), dragged,
            new DropOptions(isTrialMode, maxLevel1NodesInTrial));

        // Only PromotedToRoot and AddedOneDeeper expand anything; any other outcome is returned as
        // is.
        switch (result.Outcome)
        {
            case DropOutcome.PromotedToRoot:
                rightTree.ExpandAll();
                break;
            case DropOutcome.AddedOneDeeper:
                // Expands just the added node's parent, if there is one, not the whole tree.
                result.Added?.Parent?.ExpandAll();
                break;
        }
        return result;
    }
}
