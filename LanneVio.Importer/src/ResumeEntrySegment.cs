/*
 * Defines resume entry records that tag each value with its source block id.
 */
namespace LanneVio.Importer;

internal sealed record ResumeEntryValue(
    string Text,
    string SourceBlockId
);

internal sealed record ResumeEntryDateRange(
    string Start,
    string End,
    string SourceBlockId
);

/// <summary>
/// A segment combines header values, one date range and detail values.
/// </summary>
internal sealed record ResumeEntrySegment(
    IReadOnlyList<ResumeEntryValue> Headers,
    ResumeEntryDateRange Range,
    IReadOnlyList<ResumeEntryValue> Details
);
