/*
 * Plain settable record: integer Id and JobId, Status text, AppliedAt time.
 */
namespace LanneVio.Models.greenhouse;

public class Application
{
    public int Id { get; set; }
    public int JobId { get; set; }
    public string Status { get; set; }
    public DateTime AppliedAt { get; set; }
}
