namespace LanneVio;

/// <summary>
/// A list box entry: the item and the text shown for it.
/// </summary>
internal sealed class SelectionListItem<T>
{
    public SelectionListItem(T value, string display)
    {
        Value = value;
        Display = display;
    }

    public T Value { get; }

    public string Display { get; }

    public override string ToString() => Display;
}
