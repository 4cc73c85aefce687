#pragma warning disable RS0030
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using SC.Module.Logger;

namespace LanneVio.MyApplication;

/// <summary>
/// Unlike SettingsLoader and UserSettingsManager, this reads and writes appsettings.json relative
/// to the current working directory, not the executable or user folder.
/// </summary>
internal class SettingsManager
{
    // Settings-file path relative to the current working directory
    private static readonly string _settingsPath = ".\\appsettings.json";

    private readonly Logger _logger;
    public SettingsManager(Logger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Loads application settings from the configured file path.
    /// </summary>
    /// <returns>
    /// A validated <see cref="AppConfig"/> containing the loaded <see
    /// cref="AppSettings"/> or a new <see cref="AppConfig"/> with null-safe defaults.
    /// </returns>
    /// <exception cref="FileNotFoundException">
    /// Thrown when the settings file specified by <see cref="_settingsPath"/> does not exist.
    /// </exception>
    [UnconditionalSuppressMessage("Trimming", "IL2026")]
    [UnconditionalSuppressMessage("AOT", "IL3050")]
    [RequiresUnreferencedCode(
        "JsonSerializer.Deserialize(ReadOnlySpan<char>) uses reflection for runtime type serialization which may not work after trimming.")]
    [RequiresDynamicCode(
        "JsonSerializer.Deserialize(ReadOnlySpan<char>) requires dynamic code generation which is not compatible with AOT.")]
    internal AppConfig LoadSettings()
    {
        // A missing file throws, but malformed JSON only logs and returns an empty config, so
        // callers see two different failure modes.
        if (!File.Exists(_settingsPath))
            throw new FileNotFoundException($"Settings file not found: {_settingsPath}");

        var json = File.ReadAllText(_settingsPath);
        try
        {
            // The file parsed as "null" deserializes to null and also gives an empty config.
            return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to deserialize settings: {Message}", ex.Message);
            // Return a safe default instance instead of throwing
            return new AppConfig();
        }
    }

    /// <summary>
    /// Persist the provided application settings to the configured JSON file.
    /// </summary>
    /// <param name="config">The application config to save. Must not be null.</param>
    public void SaveSettings(AppConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        try
        {
            // Ensure directory exists
            var dir = Path.GetDirectoryName(_settingsPath);
            // With the relative path ".\\appsettings.json" the directory is "." on Windows, which
            // exists; on other platforms the backslash is part of the file name and the directory
            // is empty.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(config, options);
            // Writes the whole AppConfig, including sections other than Settings, replacing the
            // file content.
            File.WriteAllText(_settingsPath, json);

            _logger.LogInformation("Settings successfully saved.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save settings.");
            // Logs and then rethrows, unlike UserSettingsManager.Save, which swallows the error.
            throw;
        }
    }
}
