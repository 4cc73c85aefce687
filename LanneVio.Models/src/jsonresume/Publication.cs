using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

/// <summary>
/// Publication entry in JSON résumé format.
/// </summary>
public sealed class Publication
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("publisher")]
    public string? Publisher { get; init; }

    [JsonPropertyName("releaseDate")]
    [JsonConverter(typeof(IsoDateOnlyConverter))]
    public DateOnly? ReleaseDate { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("summary")]
    public string? Summary { get; init; }
}
