/*
 * Immutable records describe how resume text was sorted into sections, and each line and heading
 * keeps its source block id.
 */
namespace LanneVio.Importer;

internal sealed record ClassifiedResumeLine(
    string Text,
    ResumeSection Section,
    bool IsBullet,
    string SourceBlockId);

internal sealed record ClassifiedResumeHeading(
    ResumeSection Section,
    string NormalizedText,
    string SourceBlockId,
    int Order);

/// <summary>
/// HeadingBlockIds is only a collection, so it exposes no index order, while Headings is an indexed
/// list.
/// </summary>
internal sealed record OfflineResumeSectionClassification(
    IReadOnlyList<ClassifiedResumeLine> Lines,
    IReadOnlyCollection<string> HeadingBlockIds,
    IReadOnlyList<ClassifiedResumeHeading> Headings);
