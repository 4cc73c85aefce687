/*
 * A phone number value paired with its type label, both strings.
 */
namespace LanneVio.Models.greenhouse;

public class PhoneNumber
{
    public string Value { get; set; }
    public string Type { get; set; }
}
