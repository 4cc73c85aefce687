/*
 * Immutable records carry an offline resume parse outcome: the output JSON, per-field traces back
 * to source blocks and rules, unused blocks, and profile matches.
 */
using System.Text.Json;

namespace LanneVio.Importer;

/// <summary>
/// StructureProfileId is optional and is null when a caller leaves it out.
/// </summary>
internal sealed record OfflineResumeFieldTrace(
    string Target,
    string Value,
    IReadOnlyList<string> SourceBlockIds,
    string RuleId,
    string RuleSource,
    double Confidence,
    string? StructureProfileId = null);

internal sealed record OfflineResumeParseResult(
    string Json,
    IReadOnlyList<OfflineResumeFieldTrace> FieldTraces,
    IReadOnlyList<string> UnusedBlockIds,
    IReadOnlyList<OfflineResumeProfileMatch> ProfileMatches);
