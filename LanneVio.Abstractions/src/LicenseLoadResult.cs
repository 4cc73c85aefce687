/*
 * Outcome of loading a license: its status, a message, the loaded context, and the paid-license
 * and trial-state paths.
 */
namespace LanneVio.Abstractions
{
    public sealed class LicenseLoadResult
    {
        /// <summary>
        /// Success depends only on whether Context was set, not on Status.
        /// </summary>
        public bool Success => Context != null;

        public required LicenseStatus Status { get; init; }

        public string Message { get; init; } = string.Empty;

        public ILicenseContext? Context { get; init; }

        public string PaidLicensePath { get; init; } = string.Empty;

        public string TrialStatePath { get; init; } = string.Empty;
    }
}
