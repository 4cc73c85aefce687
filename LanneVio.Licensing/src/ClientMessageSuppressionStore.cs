using System.Text.Json;
using LanneVio.Platform;

namespace LanneVio.Licensing;

/// <summary>
/// The keys of licence-server messages already shown, kept as a JSON array in the application's
/// data folder.
/// </summary>
internal sealed class ClientMessageSuppressionStore
{
    private readonly string _path;

    public ClientMessageSuppressionStore(string fileName)
    {
        _path = Path.Combine(AppDataPaths.GetPlatformDefaultBaseDirectory(), "Cynomex Consulting", "LanneVio", fileName);
    }

    /// <summary>
    /// A missing or unreadable file gives an empty set.
    /// </summary>
    public HashSet<string> Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                return new HashSet<string>(JsonSerializer.Deserialize<string[]>(File.ReadAllText(_path)) ?? [], StringComparer.Ordinal);
            }
        }
        catch (JsonException)
        {
        }

        return new HashSet<string>(StringComparer.Ordinal);
    }

    public void Save(IEnumerable<string> keys)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(keys.ToArray()));
    }
}
