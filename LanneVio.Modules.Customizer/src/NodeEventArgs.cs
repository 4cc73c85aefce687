namespace LanneVio.Modules.Customizer;

/// <summary>Carries the tree node an event is about.</summary>
public sealed class NodeEventArgs(TreeNode node) : EventArgs
{
    public TreeNode Node { get; } = node;
}
