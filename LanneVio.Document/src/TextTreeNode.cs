/*
 * A mutable node holding display text, an optional tag that overrides that text as its effective
 * text, and its own list of children.
 */
namespace LanneVio.Document;

public sealed class TextTreeNode
{
    public TextTreeNode(string text, string? tag = null)
    {
        Text = text;
        Tag = tag;
        Children = [];
    }

    public string Text { get; set; }
    public string? Tag { get; set; }
    public List<TextTreeNode> Children { get; }
    public string? EffectiveText => Tag ?? Text;

    public TextTreeNode Add(TextTreeNode child)
    {
        Children.Add(child);
        return child;
    }
}
