namespace LanneVio.Models.linkedincv;

/// <summary>
/// Education row from a profile export (Education.csv); dates stay as raw strings.
/// </summary>
public class Education
{
    public string? SchoolName { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public string? Notes { get; set; }
    public string? DegreeName { get; set; }
    public string? Activities { get; set; }
}
