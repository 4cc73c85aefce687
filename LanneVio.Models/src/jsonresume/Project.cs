using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

/// <summary>
/// Project entry in JSON résumé format; dates go through the tolerant converter.
/// </summary>
public sealed class Project
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("highlights")]
    public List<string>? Highlights { get; init; }

    [JsonPropertyName("keywords")]
    public List<string>? Keywords { get; init; }

    [JsonPropertyName("startDate")]
    [JsonConverter(typeof(IsoDateOnlyConverter))]
    public DateOnly? StartDate { get; init; }

    [JsonPropertyName("endDate")]
    [JsonConverter(typeof(IsoDateOnlyConverter))]
    public DateOnly? EndDate { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("roles")]
    public List<string>? Roles { get; init; }

    [JsonPropertyName("entity")]
    public string? Entity { get; init; }

    [JsonPropertyName("type")]
    public string? Type { get; init; }
}
