/*
 * Aggregates one CV: two optional single sections plus list sections that start empty, so callers
 * can add items without null checks.
 */
namespace LanneVio.Models.linkedincv;

public class Cv
{
    public Profile? Profile { get; set; }
    public ProfileSummary? ProfileSummary { get; set; }
    public List<Position> Positions { get; set; } = [];
    public List<Project> Projects { get; set; } = [];
    public List<Education> Education { get; set; } = [];
    public List<Course> Courses { get; set; } = [];
    public List<Certification> Certifications { get; set; } = [];
    public List<Skill> Skills { get; set; } = [];
    public List<Language> Languages { get; set; } = [];
    public List<Volunteering> Volunteering { get; set; } = [];

    public string? Source { get; set; }
    /// <summary>
    /// Defaults to the UTC clock reading when the object is constructed; assigning it afterwards
    /// replaces that value.
    /// </summary>
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
}
