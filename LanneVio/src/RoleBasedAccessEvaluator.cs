/*
 * Decides whether the current local user may use a permission. Without a multi-user license every
 * permission is allowed; otherwise the first role found in the order Administrator, CvManager,
 * StandardUser decides, and anyone else is refused.
 */
using LanneVio.Abstractions;

namespace LanneVio;

public static class RoleBasedAccessEvaluator
{
    public static bool HasPermission(ILicenseContext? license, CurrentLocalUserContext? currentUser, AppPermission permission)
    {
        if (!LicensedFeatures.IsMultiUserFeatureLicensed(license))
        {
            return true;
        }

        if (currentUser is null)
        {
            return false;
        }

        var roles = currentUser.RoleNames;
        // Role names compare case-sensitively, so "administrator" grants nothing. A user holding
        // both CvManager and StandardUser gets CvManager's wider set.
        if (roles.Contains("Administrator", StringComparer.Ordinal))
        {
            return true;
        }

        if (roles.Contains("CvManager", StringComparer.Ordinal))
        {
            return permission is AppPermission.FileNew or
                AppPermission.FileOpen or
                AppPermission.FileClose or
                AppPermission.FileSave or
                AppPermission.FileSaveAs or
                AppPermission.FilePrintCv or
                AppPermission.UserHelp or
                AppPermission.UserAbout;
        }

        if (roles.Contains("StandardUser", StringComparer.Ordinal))
        {
            return permission is AppPermission.FileNew or
                AppPermission.FilePrintCv or
                AppPermission.UserHelp or
                AppPermission.UserAbout;
        }

        return false;
    }
}
