/*
 * Holds the license fields as a plain mutable class that System.Text.Json can read and write; only
 * the issue time has an explicit JSON name.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanneVio.Licensing;

/// <summary>
/// Represents LanneVio license structure.
/// </summary>
public sealed class LicenseFile
{
    public int SchemaVersion { get; set; } = 1;

    public string Product { get; set; } = "LanneVio";

    public int LicenseType { get; set; }

    public string Customer { get; set; } = string.Empty;

    public string LicenseId { get; set; } = string.Empty;

    public DateOnly ValidUntil { get; set; }

    /// <summary>
    /// Written and read as "issuedAt", so the name "IssuedAtUtc" itself does not bind from JSON.
    /// </summary>
    [JsonPropertyName("issuedAt")]
    public DateTime IssuedAtUtc { get; set; }

    /// <summary>
    /// Stays an empty array rather than null when the JSON omits this field.
    /// </summary>
    public string[] EnabledModules { get; set; } = Array.Empty<string>();

    public string Alg { get; set; } = "RS256";

    public string KeyId { get; set; } = "prod-2025-01";

    public string Signature { get; set; } = string.Empty;
}
