namespace LanneVio.Document;

/// <summary>
/// Reads the "key: value" text that a leaf node of a résumé tree carries.
/// </summary>
public static class NodeText
{
    /// <summary>
    /// Splits at the first ": "; false when the text has none.
    /// </summary>
    public static bool TrySplitKeyValue(string? text, out string? key, out string? value)
    {
        int index = text?.IndexOf(": ", StringComparison.Ordinal) ?? -1;
        key = index < 0 ? null : text!.Substring(0, index);
        value = index < 0 ? null : text!.Substring(index + 2);
        return index >= 0;
    }
}
