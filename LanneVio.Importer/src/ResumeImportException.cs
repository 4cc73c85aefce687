using LanneVio.Converter;

namespace LanneVio.Importer;

/// <summary>A resume import failure that carries a typed <see cref="ResumeImportError"/> code.</summary>
/// <remarks>Hosts should catch this type rather than the base <see cref="Exception"/> so the
/// underlying error code stays available.</remarks>
public sealed class ResumeImportException : Exception
{
    /// <summary>
    /// Typed code kept so hosts can act on the cause without parsing the message.
    /// </summary>
    public ResumeImportError Error { get; }

    public ResumeImportException(ResumeImportError error, string? message = null)
        : base(message ?? $"The resume could not be imported: {error}.")
    {
        Error = error;
    }
}
