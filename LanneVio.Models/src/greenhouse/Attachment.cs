namespace LanneVio.Models.greenhouse;

/// <summary>
/// File attached to a candidate (résumé, cover letter); Type is a free string, not an enum.
/// </summary>
public class Attachment
{
    public string Filename { get; set; }
    public string Url { get; set; }
    public string Type { get; set; }
    public DateTime CreatedAt { get; set; }
}
