/*
 * Defines the read and edit operations that let the drop logic work on any node type. That logic
 * passes a null parent to mean the top level. The file also adds a read-only list view.
 */
using System.Collections;

namespace LanneVio.Document;

public interface IReadableTree<TNode> where TNode : class
{
    string? TextOf(TNode? node);
    string? EffectiveTextOf(TNode node);
    TNode? ParentOf(TNode node);
    IReadOnlyList<TNode> ChildrenOf(TNode? parent);
    int ChildCountOf(TNode node);
}

public interface IEditableTree<TNode> : IReadableTree<TNode> where TNode : class
{
    void Clear();
    TNode AddChild(TNode? parent, string text);
    TNode AddClone(TNode? parent, TNode source);
    TNode InsertClone(TNode parent, int index, TNode source);
    void Remove(TNode node);
}

/// <summary>
/// Wraps the list without copying it, so later changes to the list show through.
/// </summary>
internal sealed class ReadonlyStringList(List<string?> values) : IReadOnlyList<string?>
{
    public string? this[int index] => values[index];
    public int Count => values.Count;
    public IEnumerator<string?> GetEnumerator() => values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
