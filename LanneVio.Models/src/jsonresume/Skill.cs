using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

/// <summary>
/// Skill entry in JSON résumé format, with optional level and keywords.
/// </summary>
public sealed class Skill
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("level")]
    public string? Level { get; init; }

    [JsonPropertyName("keywords")]
    public List<string>? Keywords { get; init; }
}
