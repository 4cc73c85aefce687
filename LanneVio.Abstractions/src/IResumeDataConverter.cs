namespace LanneVio.Abstractions;

/// <summary>
/// Every field is a required, non-nullable string.
/// </summary>
public sealed record ResumeStructureProfileApproval(
    // Local path of the source CV
    string SourceFilePath,
    // Fingerprint of the source resume structure
    string SourceFingerprint,
    // Id of the approved structure profile
    string ProfileId,
    // User-facing label for the approved structure
    string Label,
    // Accepted JSON for the approved structure
    string ApprovedJson);

public sealed record ResumeImportResult(
    string Json,
    ResumeImportDiagnostics Diagnostics);

/// <summary>
/// StructureProfileMatches and SourceFingerprint default to null when omitted, unlike the three
/// required lists, so callers must handle their absence.
/// </summary>
public sealed record ResumeImportDiagnostics(
    string SourceFormat,
    IReadOnlyList<ResumeImportSourceBlock> SourceBlocks,
    IReadOnlyList<ResumeImportFieldTrace> FieldTraces,
    IReadOnlyList<string> UnusedBlockIds,
    IReadOnlyList<ResumeStructureProfileMatch>? StructureProfileMatches = null,
    // Resume structure fingerprint
    string? SourceFingerprint = null);
