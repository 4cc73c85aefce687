/*
 * Turns database settings into an absolute SQLite file path and a connection string whose data
 * source is that file. A relative path is resolved against the application base directory, not the
 * working directory. A blank path raises an error.
 */
using LanneVio.MyApplication;
using Microsoft.Data.Sqlite;

namespace LanneVio.Persistence;

public static class SqliteDatabasePathResolver
{
    public const string ProviderName = "Sqlite";

    public static string ResolveDatabasePath(DatabaseProfileSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (string.IsNullOrWhiteSpace(settings.DatabasePath))
        {
            throw new InvalidOperationException("Database:DatabasePath must be configured.");
        }

        // For example, "data/app.db" with base "/opt/app/" becomes "/opt/app/data/app.db", and
        // GetFullPath also collapses any ".." segments.
        return Path.IsPathRooted(settings.DatabasePath)
                   ? settings.DatabasePath
                   : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, settings.DatabasePath));
    }

    public static string CreateConnectionString(DatabaseProfileSettings settings)
    {
        return CreateConnectionString(ResolveDatabasePath(settings));
    }

    public static string CreateConnectionString(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        return new SqliteConnectionStringBuilder
               {
                    DataSource = databasePath,
               }.ConnectionString;
    }
}
