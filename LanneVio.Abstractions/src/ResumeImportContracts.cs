/*
 * Immutable, value-compared records for resume import: scored structure profile matches, ordered
 * source text blocks, and field traces that name a target, a value, source block ids and a rule.
 */
namespace LanneVio.Abstractions;

public sealed record ResumeStructureProfileMatch(
    string ProfileId,
    string Label,
    double Similarity,
    bool Selected);

public sealed record ResumeImportSourceBlock(
    string Id,
    string Text,
    int Order,
    int? Page,
    string Type);

/// <summary>
/// StructureProfileId is optional and stays null when callers leave it out.
/// </summary>
public sealed record ResumeImportFieldTrace(
    string Target,
    string Value,
    IReadOnlyList<string> SourceBlockIds,
    string RuleId,
    string RuleSource,
    double Confidence,
    string? StructureProfileId = null);
