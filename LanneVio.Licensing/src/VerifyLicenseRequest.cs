/*
 * Immutable record bundling five strings describing a license verification request.
 */
namespace LanneVio.Licensing;

/// <summary>
/// Positional record, so equality compares all five strings by value.
/// </summary>
internal sealed record VerifyLicenseRequest(
    string LicenseKey,
    string ProductCode,
    string InstallationId,
    string MachineFingerprint,
    string ClientVersion);
