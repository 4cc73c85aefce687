/*
 * Location block whose five optional string fields bind to the camelCase JSON keys shown;
 * init-only setters allow one assignment at construction or deserialization.
 */
using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

public sealed class Location
{
    [JsonPropertyName("address")]
    public string? Address { get; init; }

    [JsonPropertyName("postalCode")]
    public string? PostalCode { get; init; }

    [JsonPropertyName("city")]
    public string? City { get; init; }

    [JsonPropertyName("countryCode")]
    public string? CountryCode { get; init; }

    [JsonPropertyName("region")]
    public string? Region { get; init; }
}
