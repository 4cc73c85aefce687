namespace LanneVio.Platform;

/// <summary>
/// Where the platform keeps per-user application data.
/// </summary>
public static class AppDataPaths
{
    /// <summary>
    /// The roaming application data folder: %AppData% on Windows, ~/.config (or $XDG_CONFIG_HOME)
    /// under Mono. The application's own files sit below it in "Cynomex Consulting\LanneVio".
    /// </summary>
    public static string GetPlatformDefaultBaseDirectory() =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
}
