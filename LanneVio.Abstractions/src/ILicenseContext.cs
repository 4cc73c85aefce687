/*
 * Read-only view of the active license: trial flag, type names, per-module inclusion check and
 * details text.
 */
namespace LanneVio.Abstractions
{

    public interface ILicenseContext
    {
        bool IsTrial { get; }
        string LicenseTypeName { get; }      // enum name
        string LicenseTypeDisplay { get; }   // title-case display
        bool IsModuleIncluded(string moduleName);

        string LicenseDetailsText();
    }
}
