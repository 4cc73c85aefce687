/*
 * Holds a JSON résumé's personal details, mapping the lower-case JSON names to init-only
 * properties. Location and profiles are nested objects, and any member missing from the JSON stays
 * null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

/// <summary>
/// Personal details in JSON résumé format; every field is optional.
/// </summary>
public sealed class Basics
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("label")]
    public string? Label { get; init; }

    [JsonPropertyName("image")]
    public string? Image { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("phone")]
    public string? Phone { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("summary")]
    public string? Summary { get; init; }

    [JsonPropertyName("location")]
    public Location? Location { get; init; }

    /// <summary>
    /// This is null when the JSON has no profiles array, and an empty list when the array is
    /// present but empty.
    /// </summary>
    [JsonPropertyName("profiles")]
    public List<Profile>? Profiles { get; init; }
}
