namespace LanneVio.Models.linkedincv;

/// <summary>
/// Certification row from a profile export (Certifications.csv); dates stay as raw strings.
/// </summary>
public class Certification
{
    public string? Name { get; set; }
    public string? Url { get; set; }
    public string? Authority { get; set; }
    public string? StartedOn { get; set; }
    public string? FinishedOn { get; set; }
    public string? LicenseNumber { get; set; }
}
