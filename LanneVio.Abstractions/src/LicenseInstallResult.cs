/*
 * Outcome of a license install: success flag or error text, installed and backup paths, and
 * replacement and downgrade flags.
 */
namespace LanneVio.Abstractions
{
    public sealed class LicenseInstallResult
    {
        public bool Success { get; init; }

        public string Error { get; init; }

        public string InstalledPath { get; init; }

        public string BackupPath { get; init; }

        public bool ReplacedExisting { get; init; }

        public bool LooksLikeDowngrade { get; init; }
    }
}
