namespace LanneVio.Licensing;

/// <summary>
/// Defines supported license tiers.
/// </summary>
public enum LicenseType
{
    /// <summary>
    /// Trial license.
    /// </summary>
    Trial = 1,

    /// <summary>
    /// Full production license.
    /// </summary>
    Full = 2,

    /// <summary>
    /// NFR license.
    /// </summary>
    Nfr = 3,

    /// <summary>
    /// Internal license.
    /// </summary>
    Internal = 4,

    /// <summary>
    /// Multi-user license.
    /// </summary>
    MultiUser = 5
}

/// <summary>
/// Describes application usage contexts.
/// </summary>
public enum UsageContext
{
    /// <summary>
    /// Production usage.
    /// </summary>
    Production = 0,

    /// <summary>
    /// Internal usage.
    /// </summary>
    Internal = 1,

    /// <summary>
    /// Development usage.
    /// </summary>
    Development = 2,

    /// <summary>
    /// Trial usage.
    /// </summary>
    Trial = 3,

    /// <summary>
    /// Demo usage.
    /// </summary>
    Demo = 4
}

/// <summary>
/// Indicates where the effective license state came from.
/// </summary>
public enum LicenseSource
{
    /// <summary>
    /// License state is based on a paid license file.
    /// </summary>
    PaidLicenseFile,

    /// <summary>
    /// License state is based on per-user trial state.
    /// </summary>
    TrialPerUser
}
