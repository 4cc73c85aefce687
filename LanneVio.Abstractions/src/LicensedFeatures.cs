/*
 * Checks whether a license context unlocks the AI module or multi-user use; a null license yields
 * false for both.
 */
namespace LanneVio.Abstractions;

public static class LicensedFeatures
{
    const string _multiUserLicenseTypeName = "MultiUser";

    public static bool IsAiFeatureLicensed(ILicenseContext license)
        => IsModuleLicensed(license, EnumAppModules.CognitiveAssistant);

    /// <summary>
    /// An ordinal, case-sensitive match, so a type name of "multiuser" does not count.
    /// </summary>
    public static bool IsMultiUserFeatureLicensed(ILicenseContext license)
        => string.Equals(license?.LicenseTypeName, _multiUserLicenseTypeName, StringComparison.Ordinal);

    static bool IsModuleLicensed(ILicenseContext license, EnumAppModules module)
    {
        if (license == null)
        {
            return false;
        }

        return license.IsModuleIncluded(module.ToString());
    }
}
