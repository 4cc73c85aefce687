/*
 * Settable record with string Id and JobId, Status text and AppliedAt time.
 */
namespace LanneVio.Models.lever;

public class LeverOpportunity
{
    public string Id { get; set; }
    public string JobId { get; set; }
    public string Status { get; set; }
    public DateTime AppliedAt { get; set; }
}
