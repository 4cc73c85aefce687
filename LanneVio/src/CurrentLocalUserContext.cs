namespace LanneVio;

/// <summary>
/// The signed-in local user and the role names read for it from the database.
/// </summary>
public sealed class CurrentLocalUserContext
{
    public int UserId { get; init; }

    public string IdentityProvider { get; init; } = string.Empty;

    public string IdentityKey { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public IReadOnlyList<string> RoleNames { get; init; } = [];
}
