using LanneVio.Abstractions;

namespace LanneVio.MyApplication;

/// <summary>
/// Configuration model for application settings.
/// NOTE: Legacy DatabasePath has been removed. Use Database settings instead.
/// </summary>
public class AppConfig
{
    /// <summary>
    /// All members are nullable so a missing configuration section leaves the property null instead
    /// of failing the bind.
    /// </summary>
    public AppSettings? Settings { get; set; }
    public Dictionary<string, string[]>? AiProviderModels { get; set; }
    public LicenseCallHomeSettings? LicenseCallHome { get; set; }
    public DatabaseSettings? Database { get; set; }
    public ProjectHeliosSettings? ProjectHelios { get; set; }

    public AppConfig(AppSettings settings) {
        Settings = settings;
    }

    // Default constructor for serialization.
    public AppConfig() { }
}
