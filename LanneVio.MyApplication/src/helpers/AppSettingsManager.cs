using System;
using System.IO;
using System.Text.Json;

namespace LanneVio.MyApplication.helpers;

/// <summary>
/// Generic default-plus-user merge via reflection; it loads eagerly in the constructor and creates
/// the user folder as a side effect.
/// </summary>
public class AppSettingsManager<T> where T : class, new()
{
    private readonly string _defaultSettingsPath;
    private readonly string _userSettingsPath;

    public T Settings { get; private set; } = new T();

    public AppSettingsManager(string appName)
    {
        _defaultSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");

        // %AppData%\Roaming\<app> || //Users/<username>/Library/Application Support/<appName> || ~/.config/<appName>/settings.json eller /etc/<appName>/settings.json
        string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
        Directory.CreateDirectory(appDataPath);
        _userSettingsPath = Path.Combine(appDataPath, "settings.json");

        LoadSettings();
    }

    private void LoadSettings()
    {
        T defaultSettings = new T();
        if (File.Exists(_defaultSettingsPath))
        {
            // Missing files give a fresh T; unlike UserSettingsManager, invalid JSON here throws
            // out of the constructor.
            defaultSettings = JsonSerializer.Deserialize<T>(File.ReadAllText(_defaultSettingsPath)) ?? new T();
        }

        T userSettings = new T();
        if (File.Exists(_userSettingsPath))
        {
            userSettings = JsonSerializer.Deserialize<T>(File.ReadAllText(_userSettingsPath)) ?? new T();
        }

        // Merge: for hver egenskap, hvis brukerfilen har verdi, bruk den; ellers appsettings
        Settings = MergeSettings(defaultSettings, userSettings);
    }

    private static T MergeSettings(T defaults, T overrides)
    {
        T merged = new T();

        // Only whole public properties are compared: a user value that is null or still the value
        // of a fresh T (such as false or 0 for a property the user file omits) keeps the default.
        // Read-only properties would make SetValue throw.
        foreach (var prop in typeof(T).GetProperties())
        {
            var overrideValue = prop.GetValue(overrides);
            var defaultValue = prop.GetValue(defaults);
            var unsetValue = prop.GetValue(merged);

            prop.SetValue(merged, overrideValue is null || Equals(overrideValue, unsetValue) ? defaultValue : overrideValue);
        }

        return merged;
    }
}
