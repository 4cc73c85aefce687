namespace LanneVio.Persistence;

public sealed partial class LocalAccessRepository
{
    /// <summary>
    /// Changes the display name, active flag and roles, keeping the stored identity; the same
    /// revision check as UpdateUser applies.
    /// </summary>
    public UserRecord UpdateUserAccess(
        int userId,
        string displayName,
        bool isActive,
        IReadOnlyCollection<string> roleNames,
        int expectedRevision,
        int? actingUserId = null)
    {
        var user = FindUserById(userId) ?? throw DeletedUser(userId, expectedRevision);
        return UpdateUser(userId, user.IdentityProvider, user.IdentityKey, displayName, isActive, roleNames, expectedRevision, actingUserId);
    }

    /// <summary>
    /// Loads the roles with the given names; throws when any name is not a stored role.
    /// </summary>
    private static IReadOnlyCollection<RoleRecord> ResolveRoles(PersistenceDbContext dbContext, string[] roleNames)
    {
        // A List, not the array: with C# 14 array.Contains binds to a span method EF cannot translate.
        var names = new List<string>(roleNames);
        var roles = dbContext.Roles.Where(x => names.Contains(x.Name)).ToList();
        var unknown = names.Where(name => roles.All(role => role.Name != name)).ToList();
        if (unknown.Count > 0)
        {
            throw new InvalidOperationException($"Unknown role name(s): {string.Join(", ", unknown)}.");
        }

        return roles;
    }
}
