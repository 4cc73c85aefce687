/*
 * Holds a user row with an identity provider and key, a display name, an active flag, a revision
 * that starts at 1 and UTC timestamps. Navigation collections link the user to role rows and to
 * three sets of resume documents. They start empty, so a new record can be added to at once.
 */
namespace LanneVio.Persistence;

public sealed class UserRecord
{
    public int Id { get; set; }
    public string IdentityProvider { get; set; } = string.Empty;
    public string IdentityKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public int Revision { get; set; } = 1;
    public DateTime? LastLoginUtc { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public ICollection<UserRoleRecord> UserRoles { get; set; } = [];
    public ICollection<ResumeDocumentRecord> OwnedResumeDocuments { get; set; } = [];
    public ICollection<ResumeDocumentRecord> CreatedResumeDocuments { get; set; } = [];
    public ICollection<ResumeDocumentRecord> UpdatedResumeDocuments { get; set; } = [];
}
