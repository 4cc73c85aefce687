namespace LanneVio.Shared;

/// <summary>
/// Short form of <see cref="Localizer.Get"/> for the start and the licence texts.
/// </summary>
public static class ResourceHelper
{
    public static string R(string key) => Localizer.Get(key);
}
