namespace LanneVio.Abstractions;

/// <summary>
/// Outcome of loading a paid or trial license.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Paid outcomes come first, 0 to 4, and trial outcomes after, 5 to 7; keep these numbers
    /// stable if they are stored.
    /// </summary>
    PaidValid = 0,
    PaidMissing = 1,
    PaidInvalid = 2,
    PaidCallHomeRejected = 3,
    PaidCallHomeUnavailable = 4,
    TrialActive = 5,
    TrialExpired = 6,
    TrialCorrupt = 7,
}
