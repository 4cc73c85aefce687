namespace LanneVio.Abstractions;

/// <summary>
/// String constants for manifest-declared capabilities
/// </summary>
public static class ModuleCapabilities
{
    /// <summary>
    /// Lower-case values are matched against strings declared in the manifest.
    /// </summary>
    public const string Import = "import";
    public const string Export = "export";
    public const string UiPanel = "ui-panel";
}
