using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

/// <summary>
/// Social network profile in JSON résumé format.
/// </summary>
public sealed class Profile
{
    [JsonPropertyName("network")]
    public string? Network { get; init; }

    [JsonPropertyName("username")]
    public string? Username { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }
}
