using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

/// <summary>
/// Reference entry in JSON résumé format.
/// </summary>
public sealed class Reference
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("reference")]
    public string? Text { get; init; }
}
