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
        // Numbers, booleans, objects, arrays and other non-string tokens are turned into null
        // rather than raising an error; an object or array is skipped whole.
        if (reader.TokenType != JsonTokenType.String)
        {
            reader.TrySkip();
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

        // Falls back to full date-time text, keeping the date part as written and dropping the
        // time and any offset.
        if (DateTimeOffset.TryParse(value, out var dateTime))
        {
            return DateOnly.FromDateTime(dateTime.DateTime);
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
