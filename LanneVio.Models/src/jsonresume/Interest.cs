using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

/// <summary>
/// Interest entry in JSON résumé format.
/// </summary>
public sealed class Interest
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("keywords")]
    public List<string>? Keywords { get; init; }
}
