/*
 * Language entry for System.Text.Json; the JSON key "language" binds to Name, and every value,
 * including the Native flag, may be null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

public sealed class Language
{
    [JsonPropertyName("language")]
    public string? Name { get; init; }

    [JsonPropertyName("fluency")]
    public string? Fluency { get; init; }

    [JsonPropertyName("native")]
    public bool? Native { get; init; }

    [JsonPropertyName("keywords")]
    public List<string>? Keywords { get; init; }
}
