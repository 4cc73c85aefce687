/*
 * Holds one optional summary text, which is null until assigned.
 */
namespace LanneVio.Models.linkedincv;

public class ProfileSummary
{
    public string? ProfileSummaryText { get; set; }
}
