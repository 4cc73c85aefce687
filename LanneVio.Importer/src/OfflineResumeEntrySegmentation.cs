/*
 * Groups resume entry segments into separate work and education lists.
 */
namespace LanneVio.Importer;

internal sealed record OfflineResumeEntrySegmentation(
    IReadOnlyList<ResumeEntrySegment> WorkEntries,
    IReadOnlyList<ResumeEntrySegment> EducationEntries
);
