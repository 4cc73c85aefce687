/*
 * Exposes the TeamTailor conversion as the "teamtailor" handler. It parses the resume text, runs
 * TeamTailor.Export, and returns indented JSON, or null for blank input, a JSON null literal, or a
 * null mapping result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LanneVio.Abstractions;

namespace LanneVio.Exporter;

public sealed class TeamTailorExportHandler : IResumeExportHandler
{
    public string FormatId => "teamtailor";

    public async Task<string?> ExportAsync(string resumeJson, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(resumeJson))
            return null;

        // Parse returns null for the literal "null" and throws on malformed JSON.
        var node = JsonNode.Parse(resumeJson);
        if (node is null)
            return null;

        var result = await TeamTailor.Export(node, ct).ConfigureAwait(false);
        return result?.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
