/*
 * Volunteer entry read and written by System.Text.Json with camelCase keys; all fields are
 * optional and init-only.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

public sealed class Volunteer
{
    [JsonPropertyName("organization")]
    public string? Organization { get; init; }

    [JsonPropertyName("position")]
    public string? Position { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    /// <summary>
    /// Both dates use IsoDateOnlyConverter: blank or non-string values read as null, and writing
    /// emits yyyy-MM-dd text or JSON null.
    /// </summary>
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
