namespace LanneVio.MyApplication;

/// <summary>
/// Represents settings configuration for an application
/// This class encapsulates properties that define how your application behaves and
/// interacts with external elements.
/// For external settings like file path and database path, they must be set by the caller.
///
/// NOTE: Inspect SettingsLoader.cs to see how settings are sourced from appsettings.json
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Every property is nullable so ConfigurationService.MergeSettings can tell "not set" (null)
    /// apart from a real value; a non-nullable bool would always override the default with false.
    /// </summary>
    public string? Outputfile { get; set; }
    public string? Language { get; set; }
    public string? ActiveDatabaseProfile { get; set; }
    public string? DatabasePath { get; set; }
	public string? UpdateManifestUrl { get; set ;}
	public string? UpdateManifestPublicKeyPem { get; set ;}
	public bool? RequireSignedUpdateManifest { get; set ;}
    public string[]? UpdateManifestAllowedHosts { get; set; }
	public string[]? ViewerExternalAllowedHosts { get; set; }
	public bool? AutoBasics { get; set; }
	public string? GitHubAuthMode { get; set; }
	public string? GitHubUsername { get; set; }
	public string? GitHubApiBaseUrl { get; set; }
	public string? JsonResumeSchemaPath { get; set; }
	public bool? TelemetryEnabled { get; set; }
	public string? TelemetryStoragePath { get; set; }
	public bool? AiEnabled { get; set; }
	public string? AiProvider { get; set; }
	public string? AiModel { get; set; }
	public string? AiEndpoint { get; set; }
	/// <summary>
	/// New properties must also be added to ConfigurationService.MergeSettings, which copies each
	/// one by name, or user values for them are dropped.
	/// </summary>
	public int? AiCustomizeMaxSelectedNodes { get; set; }
	public int? AiCustomizeMinConfidencePercent { get; set; }
}
