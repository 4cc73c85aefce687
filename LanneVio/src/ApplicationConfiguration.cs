namespace LanneVio;

/// <summary>
/// Bootstrap of the application's visual settings, as .NET's Windows Forms generator writes it.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// net48 fill for HighDpiMode; DPI awareness on .NET Framework comes from the app manifest.
/// </summary>
internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

internal static class HighDpiModeFill
{
    extension(Application)
    {
        /// <summary>net48 fill: the mode cannot be set at run time, so this reports false.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
