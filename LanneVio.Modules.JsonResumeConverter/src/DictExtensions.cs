/*
 * Returns a dictionary value by key, or null when the key is absent.
 */
namespace LanneVio.Modules.JsonResumeConverter;

internal static class DictExtensions
{
    public static string? GetValueOrDefault(this Dictionary<string, string> d, string key)
        => d.TryGetValue(key, out var v) ? v : null;
}
