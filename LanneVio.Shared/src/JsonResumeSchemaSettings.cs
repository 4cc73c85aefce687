namespace LanneVio.Shared;

/// <summary>
/// Where the JSON Resume schema file is: the configured path (Settings.JsonResumeSchemaPath),
/// or schemas/jsonresume-schema.json beside the application.
/// </summary>
public static class JsonResumeSchemaSettings
{
    public const string DefaultRelativePath = "schemas/jsonresume-schema.json";

    private static string? _configuredPath;

    public static void Configure(string? path) => _configuredPath = string.IsNullOrWhiteSpace(path) ? null : path!.Trim();

    public static string ResolveSchemaPath()
    {
        var path = _configuredPath ?? DefaultRelativePath;
        return Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);
    }
}
