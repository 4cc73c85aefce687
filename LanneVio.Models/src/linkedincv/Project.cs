namespace LanneVio.Models.linkedincv;

/// <summary>
/// Project row from a profile export (Projects.csv); dates stay as raw strings.
/// </summary>
public class Project
{
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Url { get; set; }
    public string? StartedOn { get; set; }
    public string? FinishedOn { get; set; }
}
