using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanneVio.Models.jsonresume;

/// <summary>
/// Reads dates leniently and always writes them back as yyyy-MM-dd.
/// </summary>
public sealed class IsoDateOnlyConverter : JsonConverter<DateOnly?>
{
    public override DateOnly? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Numbers, booleans and other non-string tokens are turned into null rather than raising
        // an error.
        if (reader.TokenType != JsonTokenType.String)
        {
            return null;
        }

        var value = reader.GetString();

        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Parsing uses the current culture, so ambiguous day/month strings can read differently
        // across machines.
        if (DateOnly.TryParse(value, out var date))
        {
            return date;
        }

        // Falls back to full date-time text, keeping only the date part and dropping the time.
        if (DateTime.TryParse(value, out var dateTime))
        {
            return DateOnly.FromDateTime(dateTime);
        }

        // Unparseable text yields null, so bad dates never throw.
        return null;
    }

    public override void Write(
        Utf8JsonWriter writer,
        DateOnly? value,
        JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStringValue(value.Value.ToString("yyyy-MM-dd"));
    }
}
