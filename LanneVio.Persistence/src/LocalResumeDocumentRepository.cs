using System.Globalization;
using LanneVio.MyApplication;
using Microsoft.EntityFrameworkCore;

namespace LanneVio.Persistence;

/// <summary>
/// Résumé documents in the local database. Updates are guarded by the document's Revision.
/// </summary>
public sealed class LocalResumeDocumentRepository
{
    private readonly IDbContextFactory<PersistenceDbContext> _contextFactory;

    public LocalResumeDocumentRepository(DatabaseProfileSettings settings)
    {
        _contextFactory = new LocalDbContextFactory(settings);
    }

    /// <summary>
    /// Stores a new document at revision 1, created and last updated by createdByUserId.
    /// </summary>
    public ResumeDocumentRecord CreateDocument(int ownerUserId, int createdByUserId, string displayName, string contentJson, string status)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentNullException.ThrowIfNull(contentJson);
        ArgumentException.ThrowIfNullOrWhiteSpace(status);

        using var dbContext = _contextFactory.CreateDbContext();
        var nowUtc = DateTime.UtcNow;
        var document = new ResumeDocumentRecord
        {
            OwnerUserId = ownerUserId,
            CreatedByUserId = createdByUserId,
            UpdatedByUserId = createdByUserId,
            DisplayName = displayName.Trim(),
            Status = status.Trim(),
            JsonContent = contentJson,
            CreatedUtc = nowUtc,
            UpdatedUtc = nowUtc
        };

        dbContext.ResumeDocuments.Add(document);
        dbContext.SaveChanges();
        return document;
    }

    public IReadOnlyList<ResumeDocumentRecord> ListDocumentsForOwner(int ownerUserId)
    {
        using var dbContext = _contextFactory.CreateDbContext();
        return dbContext.ResumeDocuments
            .Where(x => x.OwnerUserId == ownerUserId)
            .OrderBy(x => x.DisplayName)
            .ThenBy(x => x.Id)
            .ToList();
    }

    /// <summary>
    /// Replaces the JSON (and the name when one is given) if the stored revision is still
    /// expectedRevision; otherwise, or when the row is gone, raises LocalConcurrencyConflictException.
    /// </summary>
    public ResumeDocumentRecord UpdateDocument(long documentId, int updatedByUserId, int expectedRevision, string json, string? displayName)
    {
        ArgumentNullException.ThrowIfNull(json);

        using var dbContext = _contextFactory.CreateDbContext();
        var document = dbContext.ResumeDocuments.SingleOrDefault(x => x.Id == documentId)
            ?? throw DeletedDocument(documentId, expectedRevision);

        if (document.Revision != expectedRevision)
        {
            throw CreateDocumentConflictException(document, expectedRevision);
        }

        document.JsonContent = json;
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            document.DisplayName = displayName.Trim();
        }

        document.UpdatedByUserId = updatedByUserId;
        document.UpdatedUtc = DateTime.UtcNow;
        document.Revision += 1;

        try
        {
            dbContext.SaveChanges();
            return document;
        }
        catch (DbUpdateConcurrencyException)
        {
            using var reloadedContext = _contextFactory.CreateDbContext();
            var current = reloadedContext.ResumeDocuments.SingleOrDefault(x => x.Id == documentId)
                ?? throw DeletedDocument(documentId, expectedRevision);
            throw CreateDocumentConflictException(current, expectedRevision);
        }
    }

    private static LocalConcurrencyConflictException DeletedDocument(long documentId, int expectedRevision)
    {
        return LocalConcurrencyConflictException.Deleted(
            nameof(ResumeDocumentRecord),
            documentId.ToString(CultureInfo.InvariantCulture),
            expectedRevision);
    }

    private static LocalConcurrencyConflictException CreateDocumentConflictException(ResumeDocumentRecord document, int expectedRevision)
    {
        return new LocalConcurrencyConflictException(
            nameof(ResumeDocumentRecord),
            document.Id.ToString(CultureInfo.InvariantCulture),
            expectedRevision,
            document.Revision,
            $"Resume document '{document.DisplayName}' was changed by another session.");
    }
}
