/*
 * Course entry holding an optional name and an optional number string.
 */
namespace LanneVio.Models.linkedincv;

public class Course
{
    public string? Name { get; set; }
    public string? Number { get; set; }
}
