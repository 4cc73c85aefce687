namespace LanneVio.Abstractions;

/// <summary>
/// How license call-home verification is applied.
/// </summary>
public enum LicenseCallHomeMode
{
    /// <summary>
    /// ObserveOnly sits between the two other modes: verification runs but is not enforced.
    /// </summary>
    Disabled = 0,
    ObserveOnly = 1,
    Enforced = 2,
}
