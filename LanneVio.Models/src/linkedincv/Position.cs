namespace LanneVio.Models.linkedincv;

/// <summary>
/// Position row from a profile export (Positions.csv); dates stay as raw strings.
/// </summary>
public class Position
{
    public string? CompanyName { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Location { get; set; }
    public string? StartedOn { get; set; }
    public string? FinishedOn { get; set; }
}
