using LanneVio.Abstractions;

namespace LanneVio.Importer;

/// <summary>Hands a native JSON Resume file's raw text back unchanged — the format needs no conversion.</summary>
public sealed class JsonResumeImportHandler : IResumeImportHandler
{
    public string FormatId => "jsonresume";

    public Task<string> ImportAsync(string filePath, CancellationToken ct = default)
    {
        // Cancellation is checked only before the synchronous read starts.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Import.ReadFile(filePath));
    }
}
