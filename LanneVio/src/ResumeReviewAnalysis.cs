using LanneVio.Abstractions;

namespace LanneVio;

/// <summary>
/// Captures source coverage and low-confidence provenance for one imported resume.
/// </summary>
/// <param name="LowConfidenceFields">Projected imported fields with weak source support.</param>
/// <param name="UnusedBlocks">Source PDF blocks not confidently consumed by the imported resume.</param>
/// <param name="Differences">Structured differences from the expected tailored baseline.</param>
/// <param name="UsedBlockCount">Number of PDF source blocks consumed into profile fields.</param>
/// <param name="TotalBlockCount">Total number of extracted PDF source blocks.</param>
/// <param name="HasBaseline">Whether a baseline JSON was given to compare the import against.</param>
internal sealed record ImportedResumeReviewAnalysis(
    IReadOnlyList<ResumeImportFieldTrace> LowConfidenceFields,
    IReadOnlyList<ResumeImportSourceBlock> UnusedBlocks,
    IReadOnlyList<ImportedResumeDifference> Differences,
    int UsedBlockCount,
    int TotalBlockCount,
    bool HasBaseline)
{
    /// <summary>Gets the percentage of blocks consumed by the model projection.</summary>
    public double CoveragePercent => TotalBlockCount == 0
        ? 100
        : Math.Round(UsedBlockCount * 100.0 / TotalBlockCount, 1, MidpointRounding.AwayFromZero);
}

/// <summary>
/// Describes one user-reviewable deviation between imported and expected evidence.
/// </summary>
/// <param name="Path">Semantic resume field or evidence-block path.</param>
/// <param name="Kind">Classified deviation kind.</param>
/// <param name="PreviousValue">Expected or previous value when available.</param>
/// <param name="CurrentValue">Imported or current value when available.</param>
internal sealed record ImportedResumeDifference(
    string Path,
    ImportedResumeDifferenceKind Kind,
    string? PreviousValue,
    string? CurrentValue);

/// <summary>How an imported value differs from the expected one.</summary>
internal enum ImportedResumeDifferenceKind
{
    Added,
    Changed,
    Missing
}
