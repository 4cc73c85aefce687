/*
 * Root of a resume document for System.Text.Json: each known top-level key binds to one nullable
 * property, and any other top-level key lands in Additional as a raw JsonElement, which
 * serialization writes back out beside the known keys.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

public sealed class Resume
{
    [JsonPropertyName("basics")]
    public Basics? Basics { get; init; }

    /// <summary>
    /// List sections have no initializer, so a missing key leaves null rather than an empty list;
    /// check each one before iterating.
    /// </summary>
    [JsonPropertyName("work")]
    public List<Work>? Work { get; init; }

    [JsonPropertyName("volunteer")]
    public List<Volunteer>? Volunteer { get; init; }

    [JsonPropertyName("education")]
    public List<Education>? Education { get; init; }

    [JsonPropertyName("awards")]
    public List<Award>? Awards { get; init; }

    [JsonPropertyName("certificates")]
    public List<Certificate>? Certificates { get; init; }

    [JsonPropertyName("publications")]
    public List<Publication>? Publications { get; init; }

    [JsonPropertyName("skills")]
    public List<Skill>? Skills { get; init; }

    [JsonPropertyName("languages")]
    public List<Language>? Languages { get; init; }

    [JsonPropertyName("interests")]
    public List<Interest>? Interests { get; init; }

    [JsonPropertyName("references")]
    public List<Reference>? References { get; init; }

    [JsonPropertyName("projects")]
    public List<Project>? Projects { get; init; }

    // Captures any non-standard fields for forward compatibility
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Additional { get; set; } = new();
}
