using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>
/// net48 fill for .NET's DateOnly: a calendar date with the members this code calls, written as "yyyy-MM-dd" in JSON.
/// </summary>
[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly : IEquatable<DateOnly>, IComparable<DateOnly>
{
    private readonly DateTime _date;

    public DateOnly(int year, int month, int day) => _date = new DateTime(year, month, day);

    private DateOnly(DateTime date) => _date = date.Date;

    public int Year => _date.Year;

    public int Month => _date.Month;

    public int Day => _date.Day;

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

    public DateOnly AddDays(int days) => new(_date.AddDays(days));

    public static bool TryParse(string? s, out DateOnly result)
    {
        var ok = DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out var value) && value.TimeOfDay == TimeSpan.Zero && value.Kind == DateTimeKind.Unspecified;
        result = ok ? new DateOnly(value) : default;
        return ok;
    }

    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        var ok = DateTime.TryParseExact(s, format, provider, style, out var value);
        result = ok ? new DateOnly(value) : default;
        return ok;
    }

    public string ToString(string? format) => _date.ToString(format, CultureInfo.InvariantCulture);

    public string ToString(string? format, IFormatProvider? provider) => _date.ToString(format, provider);

    public override string ToString() => ToString("yyyy-MM-dd");

    public bool Equals(DateOnly other) => _date == other._date;

    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);

    public override int GetHashCode() => _date.GetHashCode();

    public int CompareTo(DateOnly other) => _date.CompareTo(other._date);

    public static bool operator ==(DateOnly a, DateOnly b) => a._date == b._date;

    public static bool operator !=(DateOnly a, DateOnly b) => a._date != b._date;

    public static bool operator <(DateOnly a, DateOnly b) => a._date < b._date;

    public static bool operator >(DateOnly a, DateOnly b) => a._date > b._date;

    public static bool operator <=(DateOnly a, DateOnly b) => a._date <= b._date;

    public static bool operator >=(DateOnly a, DateOnly b) => a._date >= b._date;
}

/// <summary>
/// Reads and writes DateOnly as "yyyy-MM-dd".
/// </summary>
public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => DateOnly.TryParseExact(reader.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : throw new JsonException("Expected a date as yyyy-MM-dd.");

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("yyyy-MM-dd"));
}
