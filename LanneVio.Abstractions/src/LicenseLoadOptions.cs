/*
 * Optional inputs for loading a license: call-home settings, client version and a logger.
 */
namespace LanneVio.Abstractions;

public sealed class LicenseLoadOptions
{
    /// <summary>
    /// Optional call-home settings.
    /// </summary>
    public LicenseCallHomeSettings? CallHome { get; init; }
    public string? ClientVersion { get; init; }
    public IAppLogger? Logger { get; init; }
}
