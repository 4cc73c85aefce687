/*
 * Skill entry holding one optional name, null until a caller assigns it.
 */
namespace LanneVio.Models.linkedincv;

public class Skill
{
    public string? Name { get; set; }
}
