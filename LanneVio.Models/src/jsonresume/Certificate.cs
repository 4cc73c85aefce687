using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

/// <summary>
/// Certificate entry in JSON résumé format.
/// </summary>
public sealed class Certificate
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("date")]
    [JsonConverter(typeof(IsoDateOnlyConverter))]
    public DateOnly? Date { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("issuer")]
    public string? Issuer { get; init; }
}
