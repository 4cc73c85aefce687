/*
 * Pairs a mapped JSON object tree with a list of per-field traces.
 */
using System.Text.Json.Nodes;

namespace LanneVio.Importer;

internal sealed record OfflineResumeMappingResult(
    JsonObject Root,
    IReadOnlyList<OfflineResumeFieldTrace> FieldTraces
);
