namespace LanneVio;

/// <summary>
/// Gives the operating-system login that multi-user mode maps to a local user.
/// </summary>
public interface IWindowsIdentityProvider
{
    WindowsIdentityInfo GetCurrentIdentity();
}

/// <summary>
/// A login as the local user table keys it: provider, key and a name to show.
/// </summary>
public sealed record WindowsIdentityInfo(string IdentityProvider, string IdentityKey, string DisplayName);
