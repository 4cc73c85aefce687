using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanneVio.Shared;

/// <summary>
/// Shared System.Text.Json options.
/// </summary>
public static class JsonOptionsFactory
{
    /// <summary>Unindented output that leaves out null members.</summary>
    public static JsonSerializerOptions Compact { get; } = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Options that bind JSON keys regardless of case.</summary>
    public static JsonSerializerOptions PropertyNameCaseInsensitive() => new()
    {
        PropertyNameCaseInsensitive = true
    };
}
