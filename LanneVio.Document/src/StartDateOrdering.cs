/*
 * Derives a start date from a node's child key/value texts and chooses where an item goes among
 * siblings kept newest first.
 */
namespace LanneVio.Document;

public static class StartDateOrdering
{
    public static string? GetStartDate(IEnumerable<string?> childTexts)
    {
        ArgumentNullException.ThrowIfNull(childTexts);

        foreach (string? childText in childTexts)
        {
            if (NodeText.TrySplitKeyValue(childText, out string? key, out string? value)
                && key!.Equals("startDate", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first startDate entry counts, and a blank value gives null.
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }

        return null;
    }

    public static int GetInsertIndex(IReadOnlyList<string?> existingStartDates, string? draggedStartDate)
    {
        ArgumentNullException.ThrowIfNull(existingStartDates);

        for (int i = 0; i < existingStartDates.Count; i++)
        {
            string? existing = existingStartDates[i];
            // When either value fails to parse, ordinal string comparison is used instead. For
            // example, existing dates 2021-05-01 and 2019-01-01 with a dragged date of 2020-03-01
            // give index 1.
            if (DateTime.TryParse(draggedStartDate, out var draggedDate) && DateTime.TryParse(existing, out var existingDate))
            {
                if (draggedDate >= existingDate)
                    return i;
            }
            else if (string.Compare(draggedStartDate, existing, StringComparison.Ordinal) >= 0)
            {
                return i;
            }
        }

        return existingStartDates.Count;
    }
}
