/*
 * Keeps the main window's size, location and state as user-scoped settings, reached through the
 * shared Default instance. Each property reads and writes the ApplicationSettingsBase indexer
 * under its own name and casts the stored value to its type.
 */
using System.Configuration;

namespace LanneVio.Properties;

/// <summary>Per-user settings of the main window's placement.</summary>
internal sealed class Settings : ApplicationSettingsBase
{
    /// <summary>
    /// Synchronized wraps the single instance so that property access through Default is
    /// thread-safe.
    /// </summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting]
    [DefaultSettingValue("1200, 800")]
    public Size WindowSize
    {
        get => (Size)this[nameof(WindowSize)];
        set => this[nameof(WindowSize)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0, 0")]
    public Point WindowLocation
    {
        get => (Point)this[nameof(WindowLocation)];
        set => this[nameof(WindowLocation)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("Normal")]
    public string WindowState
    {
        // The state is stored as text rather than as an enum value, with Normal as the default.
        get => (string)this[nameof(WindowState)];
        set => this[nameof(WindowState)] = value;
    }
}
