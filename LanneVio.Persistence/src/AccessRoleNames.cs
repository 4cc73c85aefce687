/*
 * Defines the four built-in role names, lists them in a fixed order and gives each a description.
 * GetDescription throws for any other name.
 */
namespace LanneVio.Persistence;

public static class AccessRoleNames
{
    public const string Administrator = "Administrator";

    public const string CvManager = "CvManager";

    public const string StandardUser = "StandardUser";

    public const string ReadOnly = "ReadOnly";

    public static IReadOnlyList<string> GetDefaultRoles()
    {
        return [Administrator, CvManager, StandardUser, ReadOnly];
    }

    public static string GetDescription(string roleName)
    {
        return roleName switch
        {
            Administrator => "Administrator role for local installation.",
            CvManager => "Role for delegated CV work on behalf of other users.",
            StandardUser => "Standard user role for normal CV work.",
            ReadOnly => "Read-only role for local installation.",
            _ => throw new ArgumentOutOfRangeException(nameof(roleName), roleName, "Unknown role name.")
        };
    }
}
