/*
 * Language entry with optional name and proficiency, both free-text strings.
 */
namespace LanneVio.Models.linkedincv;

public class Language
{
    public string? Name { get; set; }
    public string? Proficiency { get; set; }
}
