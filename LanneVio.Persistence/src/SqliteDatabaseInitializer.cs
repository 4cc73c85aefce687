/*
 * Prepares the local SQLite database. It resolves the file path and creates its folder, opens an
 * EF Core context, applies migrations, then adds any missing default roles. A database built by
 * the older schema path has no EF history; it is detected by six tables and the audit-log version
 * row. Such a database is first stamped with the initial migration, so Migrate does not try to
 * create tables that already exist. Each check opens its own SqliteConnection from the context's
 * connection string. EnsureDatabase must keep the order stamp, migrate, seed.
 */
using System.Data.Common;
using LanneVio.Abstractions;
using LanneVio.MyApplication;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LanneVio.Persistence;

internal sealed class SqliteDatabaseInitializer
{
    /// <summary>
    /// EF compares this id against the migrations it knows, so it must match the initial migration
    /// exactly for Migrate to treat it as applied.
    /// </summary>
    private const string _initialMigrationId = "20260418062109_InitialSqliteSchema";
    /// <summary>
    /// Stored in the ProductVersion column of the stamped history row.
    /// </summary>
    private const string _efProductVersion = "10.0.0";
    private readonly IAppLogger _logger;

    public SqliteDatabaseInitializer(IAppLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void EnsureDatabase(DatabaseProfileSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Relative paths are resolved against the application base directory, and an unset path
        // throws.
        string databasePath = SqliteDatabasePathResolver.ResolveDatabasePath(settings);
        string? directoryPath = Path.GetDirectoryName(databasePath);
        // GetDirectoryName returns null for a root path, in which case no folder is created.
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        _logger.LogInformation("Ensuring local SQLite database at '{DatabasePath}'.", databasePath);

        DbContextOptions<PersistenceDbContext> dbContextOptions = new DbContextOptionsBuilder<PersistenceDbContext>()
                                                                  .UseSqlite(SqliteDatabasePathResolver.CreateConnectionString(settings))
                                                                  .Options;

        using PersistenceDbContext dbContext = new(dbContextOptions);
        // Must run before Migrate, or Migrate would apply the initial migration to a database
        // whose tables already exist.
        StampLegacyDatabaseIfNeeded(dbContext);
        dbContext.Database.Migrate();
        // Runs after Migrate so that the Roles table is sure to exist.
        EnsureDefaultRoles(dbContext);
    }

    private static void StampLegacyDatabaseIfNeeded(PersistenceDbContext dbContext)
    {
        bool hasPendingMigrations = dbContext.Database.GetPendingMigrations()
                                             .Any();
        // Stamps only when migrations are pending, the legacy schema is present and the initial
        // migration is not recorded yet, so a second call is a no-op.
        if (!hasPendingMigrations || !LegacySchemaLooksInitialized(dbContext) || HasEfMigrationHistory(dbContext))
        {
            return;
        }

        // IF NOT EXISTS lets this succeed when the history table exists but lacks the initial row.
        dbContext.Database.ExecuteSqlRaw("""
                                         CREATE TABLE IF NOT EXISTS "__EFMigrationsHistory" (
                                             "MigrationId" TEXT NOT NULL CONSTRAINT "PK___EFMigrationsHistory" PRIMARY KEY,
                                             "ProductVersion" TEXT NOT NULL
                                         );
                                         """);

        // ExecuteSqlRaw sends {0} and {1} as parameters rather than splicing them into the text.
        dbContext.Database.ExecuteSqlRaw("""
                                         INSERT INTO "__EFMigrationsHistory" ("MigrationId", "ProductVersion")
                                         VALUES ({0}, {1});
                                         """, _initialMigrationId, _efProductVersion);
    }

    private static bool LegacySchemaLooksInitialized(PersistenceDbContext dbContext)
    {
        // With no connection there is nothing to inspect, so no stamping happens.
        if (!dbContext.Database.CanConnect())
        {
            return false;
        }

        using SqliteConnection connection = new(dbContext.Database.GetConnectionString());
        connection.Open();

        // Short-circuiting means SchemaVersions is queried only after all six tables are
        // confirmed.
        return TableExists(connection, "SchemaVersions")
               && TableExists(connection, "AppMetadata")
               && TableExists(connection, "Users")
               && TableExists(connection, "Roles")
               && TableExists(connection, "UserRoles")
               && TableExists(connection, "AuditLogs")
               && LegacySchemaVersionExists(connection, DatabaseSchemaCatalog.AuditLogVersion);
    }

    private static bool HasEfMigrationHistory(PersistenceDbContext dbContext)
    {
        using SqliteConnection connection = new(dbContext.Database.GetConnectionString());
        connection.Open();

        if (!TableExists(connection, "__EFMigrationsHistory"))
        {
            return false;
        }

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM \"__EFMigrationsHistory\" WHERE \"MigrationId\" = $migrationId;";
        command.Parameters.AddWithValue("$migrationId", _initialMigrationId);
        // COUNT(*) returns a boxed long, which Convert unwraps; the null fallback yields zero.
        long count = Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        return count > 0L;
    }

    private static bool TableExists(SqliteConnection connection, string tableName)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Filtering on type 'table' ignores indexes, views and triggers that share the name.
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $tableName;";
        command.Parameters.AddWithValue("$tableName", tableName);

        long count = Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        return count > 0L;
    }

    private static bool LegacySchemaVersionExists(SqliteConnection connection, int migrationVersion)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM \"SchemaVersions\" WHERE \"MigrationVersion\" = $migrationVersion;";
        command.Parameters.AddWithValue("$migrationVersion", migrationVersion);

        long count = Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        return count > 0L;
    }

    private static void EnsureDefaultRoles(PersistenceDbContext dbContext)
    {
        // With ordinal comparison, names that differ only in case count as distinct, so such a
        // default role would still be added.
        HashSet<string> existingRoleNames = dbContext.Roles
                                                     .Select(x => x.Name)
                                                     .ToHashSet(StringComparer.Ordinal);

        // Ids are assigned by hand after the current maximum: with existing ids 1, 2 and 5, new
        // roles get 6, 7 and so on, and an empty table starts at 1.
        int nextRoleId = dbContext.Roles.Any()
                             ? dbContext.Roles.Max(x => x.Id) + 1
                             : 1;

        foreach (string roleName in AccessRoleNames.GetDefaultRoles())
        {
            if (existingRoleNames.Contains(roleName))
            {
                continue;
            }

            dbContext.Roles.Add(new()
                                {
                                    Id = nextRoleId++,
                                    Name = roleName,
                                    Description = AccessRoleNames.GetDescription(roleName),
                                });
        }

        // All added roles are saved in a single call, and when nothing was added nothing is
        // written.
        dbContext.SaveChanges();
    }
}
