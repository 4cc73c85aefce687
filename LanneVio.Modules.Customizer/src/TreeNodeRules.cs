/*
 * Answers whether a TreeNode may be dragged, removed or edited by handing it and its level lists
 * to NodeLevelRules through the shared TreeNodeReader.
 */
using LanneVio.Document;

namespace LanneVio.Modules.Customizer;

public static class TreeNodeRules
{
    /// <summary>
    /// Both level arrays are passed on unchanged; NodeLevelRules decides which one applies to a
    /// given node.
    /// </summary>
    public static bool CanDrag(TreeNode node, bool allowRoot,
        int[] allowedLevels, int[] allowedLevelsInBasics) =>
        NodeLevelRules.CanDrag(TreeNodeReader.Instance, node,
            allowRoot, allowedLevels, allowedLevelsInBasics);

    public static bool CanRemove(TreeNode node, int[] allowedLevels, int[] allowedLevelsInBasics) =>
        NodeLevelRules.CanRemove(TreeNodeReader.Instance, node,
            allowedLevels, allowedLevelsInBasics);

    public static bool IsEditable(TreeNode node, int[] editableLevels, int[] editableLevelsInBasics) =>
        NodeLevelRules.IsEditable(TreeNodeReader.Instance, node,
            editableLevels, editableLevelsInBasics);
}
