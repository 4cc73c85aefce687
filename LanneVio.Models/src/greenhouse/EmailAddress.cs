/*
 * Settable pair of strings, Value and Type, with no validation applied.
 */
namespace LanneVio.Models.greenhouse;

public class EmailAddress
{
    public string Value { get; set; }
    public string Type { get; set; }
}
