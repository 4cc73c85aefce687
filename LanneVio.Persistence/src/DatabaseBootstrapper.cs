/*
 * Checks the configuration and, if a database section exists and its resolved profile is enabled,
 * passes that profile to the SQLite initializer. A missing section or a disabled profile is logged
 * and skipped. Any provider other than Sqlite throws before initialization.
 */
using LanneVio.Abstractions;
using LanneVio.MyApplication;

namespace LanneVio.Persistence;

public static class DatabaseBootstrapper
{
    public static void EnsureDatabase(AppConfig config, IAppLogger logger)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(logger);

        var databaseSettings = config.Database;
        if (databaseSettings is null)
        {
            logger.LogDebug("Database bootstrap skipped because Database is not configured.");
            return;
        }

        // The profile name is only used for the skip message, where a null name is shown as
        // "<legacy>".
        var profileName = databaseSettings.ResolveActiveProfileName(config.Settings?.ActiveDatabaseProfile);
        var effectiveProfile = databaseSettings.ResolveEffectiveProfile(
            config.Settings?.ActiveDatabaseProfile,
            config.Settings?.DatabasePath);
        if (!effectiveProfile.Enabled)
        {
            logger.LogDebug(
                "Database bootstrap skipped because the active database configuration is disabled. Profile='{ProfileName}'.",
                profileName ?? "<legacy>");
            return;
        }

        // The provider is compared case-insensitively, so "sqlite" and "SQLITE" both pass.
        if (!string.Equals(effectiveProfile.Provider, "Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Unsupported database provider '{effectiveProfile.Provider}'.");
        }

        new SqliteDatabaseInitializer(logger).EnsureDatabase(effectiveProfile);
    }
}
