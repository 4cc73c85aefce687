namespace LanneVio;

/// <summary>Result of validating an imported resume draft.</summary>
internal readonly record struct ImportedResumeDraftValidationResult(
    bool IsValid,
    ImportedResumeDraftValidationError Error,
    string? Detail = null);

/// <summary>Why an imported resume draft was rejected.</summary>
internal enum ImportedResumeDraftValidationError
{
    None,
    Empty,
    RootNotObject,
    InvalidJson
}
