namespace LanneVio.Persistence;

using LanneVio.MyApplication;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// EF Core context factory backed by SQLite, used by the local access repository.
/// </summary>
internal sealed class LocalDbContextFactory : IDbContextFactory<PersistenceDbContext>
{
    /// <summary>
    /// Options are built once from the profile and shared; each CreateDbContext call returns a new
    /// context that the caller must dispose.
    /// </summary>
    private readonly DbContextOptions<PersistenceDbContext> _options;

    public LocalDbContextFactory(DatabaseProfileSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var connectionString = SqliteDatabasePathResolver.CreateConnectionString(settings);
        _options = new DbContextOptionsBuilder<PersistenceDbContext>()
            .UseSqlite(connectionString)
            .Options;
    }

    public PersistenceDbContext CreateDbContext() => new(_options);
}
