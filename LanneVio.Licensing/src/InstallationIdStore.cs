using System.Text.Json;
using LanneVio.Platform;

namespace LanneVio.Licensing;

/// <summary>
/// The per-user installation id, kept as {"installationId": "..."} in the application's data
/// folder, where CrashReportService reads it too.
/// </summary>
internal static class InstallationIdStore
{
    /// <summary>
    /// Returns the stored id, or creates, saves and returns a new one when the file is missing,
    /// unreadable or holds no id.
    /// </summary>
    public static string LoadOrCreate(string fileName)
    {
        var path = Path.Combine(AppDataPaths.GetPlatformDefaultBaseDirectory(), "Cynomex Consulting", "LanneVio", fileName);
        try
        {
            if (File.Exists(path))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                if (document.RootElement.TryGetProperty("installationId", out var value)
                    && value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(value.GetString()))
                {
                    return value.GetString()!;
                }
            }
        }
        catch (JsonException)
        {
            // An unreadable file is replaced by a new id below.
        }

        var installationId = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, string> { ["installationId"] = installationId }));
        return installationId;
    }
}
