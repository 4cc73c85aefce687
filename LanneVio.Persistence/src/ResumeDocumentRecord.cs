namespace LanneVio.Persistence;

/// <summary>
/// A résumé stored as JSON, owned by one user and guarded by Revision against stale saves.
/// </summary>
public sealed class ResumeDocumentRecord
{
    public long Id { get; set; }
    public int OwnerUserId { get; set; }
    public UserRecord? OwnerUser { get; set; }
    public int CreatedByUserId { get; set; }
    public UserRecord? CreatedByUser { get; set; }
    public int UpdatedByUserId { get; set; }
    public UserRecord? UpdatedByUser { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Status { get; set; } = string.Empty;
    public string JsonContent { get; set; } = string.Empty;
    /// <summary>
    /// New documents start at revision 1.
    /// </summary>
    public int Revision { get; set; } = 1;
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
