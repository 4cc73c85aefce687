/*
 * Holds imported resume JSON, its import diagnostics, and an optional confirmable handler.
 */
namespace LanneVio;

public sealed record ImportedResume(
    string Json,
    LanneVio.Abstractions.ResumeImportDiagnostics Diagnostics,
    LanneVio.Abstractions.IConfirmableResumeImportHandler? ConfirmableHandler);
