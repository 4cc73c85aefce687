/*
 * Volunteering entry of optional strings; StartedOn and FinishedOn stay unparsed text, so no date
 * format is enforced.
 */
namespace LanneVio.Models.linkedincv;

public class Volunteering
{
    public string? CompanyName { get; set; }
    public string? Role { get; set; }
    public string? Cause { get; set; }
    public string? StartedOn { get; set; }
    public string? FinishedOn { get; set; }
    public string? Description { get; set; }
}
