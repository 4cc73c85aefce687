using System.Text;

namespace LanneVio.Importer;

/// <summary>
/// Text normalisation shared by the offline parser's classifier, segmenter and mapper.
/// </summary>
internal static class OfflineResumeText
{
    /// <summary>Trims and collapses every run of whitespace to one space.</summary>
    public static string NormalizeWhitespace(string value)
    {
        StringBuilder builder = new(value.Length);
        bool pendingSpace = false;
        foreach (char character in value)
        {
            if (char.IsWhiteSpace(character))
            {
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }
            builder.Append(character);
        }

        return builder.ToString();
    }

    /// <summary>Lookup key: whitespace-normalised and lower case; null gives "".</summary>
    public static string NormalizeKey(string? value) =>
        value is null ? string.Empty : NormalizeWhitespace(value).ToLowerInvariant();

    /// <summary>The non-blank terms as lookup keys.</summary>
    public static HashSet<string> NormalizeTerms(IEnumerable<string> terms) =>
        new(terms.Select(NormalizeKey).Where(static term => term.Length > 0), StringComparer.Ordinal);

    /// <summary>
    /// True when a normalised value holds one of the terms as whole words, so "acme as" holds "as"
    /// but "class" does not.
    /// </summary>
    public static bool ContainsConfiguredTerm(string normalizedValue, HashSet<string> terms)
    {
        string padded = " " + Words(normalizedValue) + " ";
        return terms.Any(term => padded.Contains(" " + Words(term) + " ", StringComparison.Ordinal));
    }

    /// <summary>Punctuation becomes space, so "a/s" and "acme, as" compare word by word.</summary>
    private static string Words(string value) =>
        NormalizeWhitespace(string.Concat(value.Select(static c => char.IsLetterOrDigit(c) ? c : ' ')));
}
