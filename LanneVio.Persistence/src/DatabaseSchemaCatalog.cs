/*
 * Names the schema version numbers 1 through 5 and returns them in ascending order.
 */
namespace LanneVio.Persistence;

public static class DatabaseSchemaCatalog
{
    public const int InitialVersion = 1;

    public const int AccessControlVersion = 2;

    public const int AuditLogVersion = 3;

    public const int ResumeDocumentOwnershipVersion = 4;

    public const int UserConcurrencyRevisionVersion = 5;

    /// <summary>
    /// A new version needs both a constant and an entry in this list to be returned.
    /// </summary>
    public static IReadOnlyList<int> GetKnownVersions()
    {
        return
        [
            InitialVersion,
            AccessControlVersion,
            AuditLogVersion,
            ResumeDocumentOwnershipVersion,
            UserConcurrencyRevisionVersion
        ];
    }
}
