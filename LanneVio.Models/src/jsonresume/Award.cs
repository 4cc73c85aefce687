/*
 * Holds one award entry of a JSON résumé, mapping the lower-case JSON names to init-only
 * properties that stay null when they are absent.
 */
using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

/// <summary>
/// Award entry in JSON résumé format.
/// </summary>
public sealed class Award
{
    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("date")]
    [JsonConverter(typeof(IsoDateOnlyConverter))]
    public DateOnly? Date { get; init; }

    [JsonPropertyName("awarder")]
    public string? Awarder { get; init; }

    [JsonPropertyName("summary")]
    public string? Summary { get; init; }
}
