/*
 * Reads and writes the user's own AppSettings as indented JSON in a single file, by default
 * settings.json in a folder under the roaming application data directory. Both operations catch
 * every exception, log a warning and return null or false, so a corrupt or unwritable file does
 * not stop the application.
 */
using System;
using System.IO;
using System.Text.Json;
using LanneVio.Abstractions;

namespace LanneVio.MyApplication;

internal sealed class UserSettingsManager
{
    private readonly string _settingsPath;
    private readonly IAppLogger _logger;
    private static readonly JsonSerializerOptions _jsonSerializerOptions = new JsonSerializerOptions { WriteIndented = true };

    public UserSettingsManager(IAppLogger logger, string? settingsPathOverride = null)
    {
        // A blank override counts as none, so the default per-user path is used.
        _settingsPath = string.IsNullOrWhiteSpace(settingsPathOverride)
            ? GetUserSettingsPath()
            : settingsPathOverride;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public AppSettings? Load()
    {
        // A missing file returns null, as an unreadable or invalid one does, so callers cannot
        // tell these cases apart.
        if (!File.Exists(_settingsPath))
            return null;

        try
        {
            var json = File.ReadAllText(_settingsPath);
            // Properties absent from the file stay null, which lets the merge keep the base values
            // for them.
            return JsonSerializer.Deserialize<AppSettings>(json);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to read user settings from '{Path}': {Msg}", _settingsPath, ex.Message);
            return null;
        }
    }

    public bool Save(AppSettings settings)
    {
        // Failures are logged as warnings and never thrown; the caller learns of them only from
        // the false result.
        if (settings is null)
            return false;

        try
        {
            // The folder may not exist before the first save, so it is created here.
            var dir = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(settings, _jsonSerializerOptions);
            // The whole file is replaced, so every non-null property passed in becomes a user
            // override on the next load, including values that came from the base layer.
            File.WriteAllText(_settingsPath, json);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to save user settings to '{Path}': {Msg}", _settingsPath, ex.Message);
            return false;
        }
    }

    private static string GetUserSettingsPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dir = Path.Combine(appData, "Cynomex Consulting", "LanneVio");
        return Path.Combine(dir, "settings.json");
    }
}
