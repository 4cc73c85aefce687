/*
 * Passes resume JSON through unchanged as the "jsonresume" format, returning null for blank or
 * whitespace-only input.
 */
using System.Threading;
using System.Threading.Tasks;
using LanneVio.Abstractions;

namespace LanneVio.Exporter;

public sealed class JsonResumeExportHandler : IResumeExportHandler
{
    public string FormatId => "jsonresume";

    public Task<string?> ExportAsync(string resumeJson, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<string?>(string.IsNullOrWhiteSpace(resumeJson) ? null : resumeJson);
    }
}
