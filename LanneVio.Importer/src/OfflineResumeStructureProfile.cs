/*
 * Immutable records that describe a resume's layout signature, a stored profile that wraps one
 * signature with its ID, version and last-use time, and a match that pairs a profile with a
 * similarity score and a selected flag.
 */
namespace LanneVio.Importer;

/// <summary>
/// Record equality compares the list properties by reference, so two signatures whose headings and
/// orders have the same contents are equal only if they share the same list instances.
/// </summary>
internal sealed record OfflineResumeStructureSignature(
    string SourceFormat,
    IReadOnlyList<string> SectionHeadings,
    IReadOnlyList<string> SectionOrder,
    bool UsesTables,
    int ColumnCount,
    bool HeadingBold,
    bool? WorkOrganizationFirst,
    bool? EducationInstitutionFirst);

internal sealed record OfflineResumeStructureProfile(
    string ProfileId,
    int ProfileVersion,
    string Label,
    DateTimeOffset LastUsed,
    OfflineResumeStructureSignature Signature);

internal sealed record OfflineResumeProfileMatch(
    OfflineResumeStructureProfile Profile,
    double Similarity,
    bool Selected);
