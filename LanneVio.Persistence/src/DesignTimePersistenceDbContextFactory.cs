/*
 * Gives EF Core design-time tooling a PersistenceDbContext that uses a SQLite file in the temp
 * directory, and ignores the arguments passed in.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace LanneVio.Persistence;

public sealed class DesignTimePersistenceDbContextFactory : IDesignTimeDbContextFactory<PersistenceDbContext>
{
    public PersistenceDbContext CreateDbContext(string[] args)
    {
        // The file name is fixed, so every design-time run uses the same temp database.
        var databasePath = Path.Combine(Path.GetTempPath(), "lannevio-efcore-design.db");
        var optionsBuilder = new DbContextOptionsBuilder<PersistenceDbContext>();
        optionsBuilder.UseSqlite(SqliteDatabasePathResolver.CreateConnectionString(databasePath));
        return new PersistenceDbContext(optionsBuilder.Options);
    }
}
