using LanneVio.Abstractions;
using LanneVio.Converter;
using LanneVio.Models.europasscv;

namespace LanneVio.Importer;

/// <summary>
/// Imports Europass CV XML and converts it to JSON Resume.
/// </summary>
public sealed class EuropassImportHandler : IResumeImportHandler
{
    /// <summary>Format id for Europass CV XML.</summary>
    public string FormatId => "europass-cv";

    /// <inheritdoc />
    public Task<string?> ImportAsync(string filePath, CancellationToken ct = default)
    {
        // Cancellation is checked only once, before the file is read; reading and conversion run
        // synchronously.
        ct.ThrowIfCancellationRequested();

        string xml = Import.ReadFile(filePath);
        // Input that fails Europass deserialization yields null rather than throwing; the error
        // detail is discarded.
        if (!EuropassConverter.TryDeserializeEuropass(xml, out EuropassCv? europass, out _))
        {
            return Task.FromResult<string?>(null);
        }

        var jsonResume = EuropassConverter.EuropassToJsonResume(europass!);
        return Task.FromResult<string?>(jsonResume);
    }
}
