/*
 * Loads the current license with a trial length in days, and installs paid license files.
 */
namespace LanneVio.Abstractions;
public interface ILicenseManager
{
    LicenseLoadResult LoadLicense(int trialDays, LicenseLoadOptions? options = null, string[]? knownModules = null, bool strictModuleNames = false);

    LicenseInstallResult InstallPaidLicense(string filePath);
}
