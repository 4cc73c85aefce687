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

/// <summary>
/// One field of a mapping: the value from Path or Expr, optionally mapped, set at Target.
/// </summary>
public sealed class FieldRule
{
    /// <summary>Target path of the value.</summary>
    public string Target { get; init; } = string.Empty;

    /// <summary>Source path of the value.</summary>
    public string? Path { get; init; }

    /// <summary>Expression that computes the value (SimpleExprEngine).</summary>
    public string? Expr { get; init; }

    /// <summary>Optional mapping of the value.</summary>
    public MapRule? Map { get; init; }
}
