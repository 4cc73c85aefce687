/*
 * Match scores each stored profile against one document signature and sorts by similarity, with
 * the most recently used profile first on ties. Only the first match can be selected, and only
 * when it reaches SelectionThreshold. Similarity combines heading overlap, section order and three
 * layout flags, and gives 0 to a profile of another source format.
 */
namespace LanneVio.Importer;

/// <summary>
/// Scores stored structure profiles against a document's signature; the best one is selected when
/// it is similar enough.
/// </summary>
internal static class OfflineResumeStructureProfileMatcher
{
    /// <summary>
    /// Matching headings and section order alone give 0.4 + 0.4 = 0.80, so a profile can be
    /// selected even when none of the layout flags agree.
    /// </summary>
    internal const double SelectionThreshold = 0.80;

    /// <summary>Best match first; a profile of another source format scores 0.</summary>
    public static IReadOnlyList<OfflineResumeProfileMatch> Match(
        OfflineResumeStructureSignature signature,
        IReadOnlyList<OfflineResumeStructureProfile> profiles)
    {
        var scored = profiles
            .Select(profile => (Profile: profile, Similarity: Similarity(signature, profile.Signature)))
            .OrderByDescending(static item => item.Similarity)
            .ThenByDescending(static item => item.Profile.LastUsed)
            .ToArray();
        // Only index 0 can carry the selected flag, so at most one match is selected, and an empty
        // profile list gives an empty result.
        return scored
            .Select((item, index) => new OfflineResumeProfileMatch(
                item.Profile,
                item.Similarity,
                index == 0 && item.Similarity >= SelectionThreshold))
            .ToArray();
    }

    /// <summary>Headings 40%, section order 40%, layout (tables, columns, bold headings) 20%.</summary>
    private static double Similarity(OfflineResumeStructureSignature document, OfflineResumeStructureSignature profile)
    {
        if (!string.Equals(document.SourceFormat, profile.SourceFormat, StringComparison.Ordinal))
        {
            return 0;
        }

        double headings = Jaccard(document.SectionHeadings, profile.SectionHeadings);
        // The same sections in another order still earn half: swapped {Work, Education} has a
        // Jaccard of 1, halved to 0.5.
        double order = document.SectionOrder.SequenceEqual(profile.SectionOrder)
            ? 1
            : Jaccard(document.SectionOrder, profile.SectionOrder) / 2;
        // For example, matching tables and bold headings with different column counts gives 2/3.
        double layout = ((document.UsesTables == profile.UsesTables ? 1 : 0) +
                         (document.ColumnCount == profile.ColumnCount ? 1 : 0) +
                         (document.HeadingBold == profile.HeadingBold ? 1 : 0)) / 3.0;
        // Headings at 0.5, swapped order at 0.5 and layout at 2/3 give 0.2 + 0.2 + 0.133 ≈ 0.53.
        return headings * 0.4 + order * 0.4 + layout * 0.2;
    }

    private static double Jaccard(IReadOnlyList<string> first, IReadOnlyList<string> second)
    {
        HashSet<string> union = new(first, StringComparer.Ordinal);
        union.UnionWith(second);
        // Two empty lists count as identical (1) instead of dividing by zero; both the union and
        // Intersect drop duplicates, so a repeated heading counts once.
        return union.Count == 0 ? 1 : first.Intersect(second, StringComparer.Ordinal).Count() / (double)union.Count;
    }
}
