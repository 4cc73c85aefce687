using LanneVio.Abstractions;
using LanneVio.Converter;

namespace LanneVio.Importer;

/// <summary>Converts a LinkedIn data-export ZIP into JSON Resume text (no schema validation — LinkedIn
/// profiles are inherently incomplete, e.g. no <c>basics.email</c>).</summary>
public sealed class LinkedinImportHandler : IResumeImportHandler
{
    public string FormatId => "linkedin-cv";

    public Task<string> ImportAsync(string filePath, CancellationToken ct = default)
    {
        // The archive is read and converted synchronously; the token is checked only once, up
        // front.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(LinkedinCVConverter.WriteJsonResume(LinkedinCVConverter.ReadFromZip(filePath)));
    }
}
