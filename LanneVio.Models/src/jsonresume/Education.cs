/*
 * Education entry mapped to camelCase JSON keys by System.Text.Json; every field is optional,
 * init-only, and stays null when its key is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

public sealed class Education
{
    [JsonPropertyName("institution")]
    public string? Institution { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("area")]
    public string? Area { get; init; }

    [JsonPropertyName("studyType")]
    public string? StudyType { get; init; }

    /// <summary>
    /// Both dates go through IsoDateOnlyConverter, so unparseable or non-string values read as null
    /// instead of failing, and writes emit yyyy-MM-dd text.
    /// </summary>
    [JsonPropertyName("startDate")]
    [JsonConverter(typeof(IsoDateOnlyConverter))]
    public DateOnly? StartDate { get; init; }

    [JsonPropertyName("endDate")]
    [JsonConverter(typeof(IsoDateOnlyConverter))]
    public DateOnly? EndDate { get; init; }

    [JsonPropertyName("score")]
    public string? Score { get; init; }

    [JsonPropertyName("courses")]
    public List<string>? Courses { get; init; }
}
