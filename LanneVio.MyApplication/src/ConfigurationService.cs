/*
 * Builds the runtime configuration by laying the per-user settings file over the base settings
 * from SettingsLoader, field by field, and writes the settings part back to that user file. Load
 * and Save catch every exception and log it, then return an empty config or false instead of
 * throwing. ApplyCulture sets the current thread's UI and formatting culture from
 * Settings.Language, using "en" when no language is set and falling back to it when the name is
 * rejected.
 */
using System;
using System.Globalization;
using System.Threading;
using LanneVio.Abstractions;

namespace LanneVio.MyApplication;

public class ConfigurationService
{
    private readonly IAppLogger _logger;
    private readonly UserSettingsManager _userSettingsManager;

    public ConfigurationService(IAppLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The user-settings manager keeps its default per-user path, so Load and Save read and
        // write the same file.
        _userSettingsManager = new UserSettingsManager(logger);
    }

    public AppConfig Load()
    {
        try
        {
            var config = SettingsLoader.LoadSettings();
            // A missing Settings section becomes an empty AppSettings, so the merge always has a
            // non-null base.
            var defaults = config.Settings ?? new AppSettings();
            var overrides = _userSettingsManager.Load();
            // Only Settings is layered. Database, the AI model map and the other sections come
            // from the loader alone.
            config.Settings = MergeSettings(defaults, overrides);
            return config ?? new AppConfig();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load configuration, falling back to empty config.");
            // Every section of this empty config is null, so callers must cope with a null
            // Settings.
            return new AppConfig();
        }
    }

    /// <summary>
    /// Save the provided application config into the JSON settings file.
    /// </summary>
    /// <param name="config">Config object to save</param>
    /// <returns>Whether the settings were written.</returns>
    public bool Save(AppConfig config)
    {
        if (config is null) return false;

        try
        {
            // Only Settings is saved, and a null Settings returns false without writing anything.
            // The user manager reports its own I/O failures as false rather than throwing.
            if (config.Settings is not null)
                return _userSettingsManager.Save(config.Settings);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save configuration.");
        }
        return false;
    }

    /// <summary>
    /// Apply language/culture to the current thread. If invalid, fall back to English.
    /// Supports dynamic culture switching without app restart.
    /// </summary>
    /// <param name="config">Config containing Settings.Language</param>
    public void ApplyCulture(AppConfig config)
    {
        var lang = config?.Settings?.Language ?? "en";
        try
        {
            // The constructor accepts a neutral name for UI resources, while CreateSpecificCulture
            // maps it to a specific culture for number and date formatting, for example "en" to
            // en-US.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(lang);
            _logger.LogInformation("Applied culture: {Lang}", lang);
        }
        catch (Exception ex)
        {
            // An unknown culture name throws here. Only the thread falls back to English, and the
            // stored Language value stays unchanged.
            _logger.LogWarning("Could not apply culture '{Lang}': {Msg}", lang, ex.Message);
            // Fall back to safe default
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en");
        }
    }

    private static AppSettings MergeSettings(AppSettings defaults, AppSettings? overrides)
    {
        // With no user file, the base object itself is returned, not a copy.
        if (overrides is null)
            return defaults;

        // Each property takes the user value when it is non-null and the base value otherwise. A
        // user Language of "nb" over a base of "en" gives "nb", while a null user AiEnabled keeps
        // the base value. A property added to AppSettings must also be listed here, or it drops
        // out of the result whenever a user file exists.
        return new AppSettings
        {
            Outputfile = overrides.Outputfile ?? defaults.Outputfile,
            Language = overrides.Language ?? defaults.Language,
            ActiveDatabaseProfile = overrides.ActiveDatabaseProfile ?? defaults.ActiveDatabaseProfile,
            DatabasePath = overrides.DatabasePath ?? defaults.DatabasePath,
			UpdateManifestUrl = overrides.UpdateManifestUrl ?? defaults.UpdateManifestUrl,
			UpdateManifestPublicKeyPem = overrides.UpdateManifestPublicKeyPem ?? defaults.UpdateManifestPublicKeyPem,
			RequireSignedUpdateManifest = overrides.RequireSignedUpdateManifest ?? defaults.RequireSignedUpdateManifest,
            UpdateManifestAllowedHosts = overrides.UpdateManifestAllowedHosts ?? defaults.UpdateManifestAllowedHosts,
			ViewerExternalAllowedHosts = overrides.ViewerExternalAllowedHosts ?? defaults.ViewerExternalAllowedHosts,
			AutoBasics = overrides.AutoBasics ?? defaults.AutoBasics,
			GitHubAuthMode = overrides.GitHubAuthMode ?? defaults.GitHubAuthMode,
			GitHubUsername = overrides.GitHubUsername ?? defaults.GitHubUsername,
			GitHubApiBaseUrl = overrides.GitHubApiBaseUrl ?? defaults.GitHubApiBaseUrl,
			JsonResumeSchemaPath = overrides.JsonResumeSchemaPath ?? defaults.JsonResumeSchemaPath,
			TelemetryEnabled = overrides.TelemetryEnabled ?? defaults.TelemetryEnabled,
			TelemetryStoragePath = overrides.TelemetryStoragePath ?? defaults.TelemetryStoragePath,
			AiEnabled = overrides.AiEnabled ?? defaults.AiEnabled,
			AiProvider = overrides.AiProvider ?? defaults.AiProvider,
			AiModel = overrides.AiModel ?? defaults.AiModel,
			AiEndpoint = overrides.AiEndpoint ?? defaults.AiEndpoint,
			AiCustomizeMaxSelectedNodes = overrides.AiCustomizeMaxSelectedNodes ?? defaults.AiCustomizeMaxSelectedNodes,
			AiCustomizeMinConfidencePercent = overrides.AiCustomizeMinConfidencePercent ?? defaults.AiCustomizeMinConfidencePercent,
		};
	}
}
