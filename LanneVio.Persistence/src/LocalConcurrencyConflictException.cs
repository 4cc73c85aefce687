/*
 * Carries the entity type, key and both revisions of an optimistic-concurrency conflict, so
 * callers can tell a stale edit from a record deleted elsewhere.
 */
namespace LanneVio.Persistence;

public sealed class LocalConcurrencyConflictException : InvalidOperationException
{
    public LocalConcurrencyConflictException(
        string entityType,
        string entityKey,
        int expectedRevision,
        int? currentRevision,
        string message)
        : base(message)
    {
        EntityType = entityType;
        EntityKey = entityKey;
        ExpectedRevision = expectedRevision;
        CurrentRevision = currentRevision;
    }

    public string EntityType { get; }

    public string EntityKey { get; }

    public int ExpectedRevision { get; }

    public int? CurrentRevision { get; }

    /// <summary>
    /// A null current revision means no row was found, which is how the Deleted factory encodes
    /// removal by another session.
    /// </summary>
    public bool IsDeleted => CurrentRevision is null;

    internal static LocalConcurrencyConflictException Deleted(string entityType, string entityKey, int expectedRevision)
    {
        return new LocalConcurrencyConflictException(
            entityType,
            entityKey,
            expectedRevision,
            null,
            "The record was deleted by another session.");
    }
}
