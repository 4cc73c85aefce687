/*
 * Builds the base AppConfig from appsettings.json in the executable's directory, with environment
 * variables layered on top, and binds each top-level section to its settings type. The JSON file
 * is required, so a missing file throws from Build, which ConfigurationService catches. A section
 * absent from both sources binds to null.
 */
using Microsoft.Extensions.Configuration;
using LanneVio.Abstractions;

namespace LanneVio.MyApplication;

public class SettingsLoader
{
    private const string SentinelCoreSectionName = "SC-SentinelCore";
    private const string LegacyProjectHeliosSectionName = "ProjectHelios";

    public static AppConfig LoadSettings()
    {
        // Environment variables added later override JSON keys of the same name, for example
        // Settings__Language for Settings:Language.
        var builder = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory) // ← Looks for appsettings.json in executable directory
            .AddJsonFile("appsettings.json", optional: false)
            .AddEnvironmentVariables(); // ← allows override via env vars if needed

        var configuration = builder.Build();

        var settings = configuration.GetSection("Settings").Get<AppSettings>();
        // AppSettings has no property for this subsection, so the model map reaches only
        // AppConfig.
        var aiProviderModels = configuration.GetSection("Settings:AiProviderModels").Get<Dictionary<string, string[]>>();
        var licenseCallHome = configuration.GetSection("LicenseCallHome").Get<LicenseCallHomeSettings>();
        var database = configuration.GetSection("Database").Get<DatabaseSettings>();
        // The first section name wins. The legacy section is read only when the first one binds to
        // null.
        var projectHelios = configuration.GetSection(SentinelCoreSectionName).Get<ProjectHeliosSettings>()
            ?? configuration.GetSection(LegacyProjectHeliosSectionName).Get<ProjectHeliosSettings>();

        return new AppConfig
        {
            Settings = settings,
            AiProviderModels = aiProviderModels,
            LicenseCallHome = licenseCallHome,
            Database = database,
            ProjectHelios = projectHelios,
        };
    }
}
