using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

/// <summary>
/// Work entry in JSON résumé format; dates go through the tolerant converter.
/// </summary>
public sealed class Work
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("location")]
    public string? Location { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("position")]
    public string? Position { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("startDate")]
    [JsonConverter(typeof(IsoDateOnlyConverter))]
    public DateOnly? StartDate { get; init; }

    [JsonPropertyName("endDate")]
    [JsonConverter(typeof(IsoDateOnlyConverter))]
    public DateOnly? EndDate { get; init; }

    [JsonPropertyName("summary")]
    public string? Summary { get; init; }

    [JsonPropertyName("highlights")]
    public List<string>? Highlights { get; init; }
}
