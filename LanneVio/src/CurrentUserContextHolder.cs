namespace LanneVio;

/// <summary>
/// Holds the signed-in local user in multi-user mode; null in single-user mode or when nobody is
/// signed in. Registered as a singleton.
/// </summary>
public sealed class CurrentUserContextHolder
{
    public CurrentLocalUserContext? Context { get; set; }
}
