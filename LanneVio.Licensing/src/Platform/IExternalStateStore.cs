namespace LanneVio.Platform;

/// <summary>
/// A per-user store of named string values kept apart from the application's files.
/// </summary>
public interface IExternalStateStore
{
    /// <summary>
    /// Returns null when no value is stored under the name.
    /// </summary>
    string? Read(string name);

    void Write(string name, string value);
}
