using System.Text.Json.Nodes;

namespace LanneVio.Abstractions;

/// <summary>
/// Top-level schema of a mapping document.
/// </summary>
public sealed class MappingSpec
{
    /// <summary>Stable id for this mapping.</summary>
    public string MappingId { get; init; } = string.Empty;

    /// <summary>Mapping version; defaults to "1".</summary>
    public string MappingVersion { get; init; } = "1";

    /// <summary>Source schema id.</summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>Target schema id.</summary>
    public string Target { get; init; } = string.Empty;

    /// <summary>
    /// Declarative field-level rules.
    /// </summary>
    public List<FieldRule> Fields { get; init; } = new();
}

/// <summary>
/// A mapping rule with a source and operation-specific options.
/// </summary>
public sealed class MapRule
{
    /// <summary>Source of the value.</summary>
    public string Source    { get; init; } = string.Empty;

    /// <summary>
    /// Operation-specific options as raw JSON.
    /// </summary>
    public JsonObject Item { get; init; } = new();
}
