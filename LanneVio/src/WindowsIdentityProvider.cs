using System.Security.Principal;

namespace LanneVio;

/// <summary>
/// Reads the current Windows login by its name (DOMAIN\user); the SID is not used, as Mono cannot
/// give one.
/// </summary>
public sealed class WindowsIdentityProvider : IWindowsIdentityProvider
{
    public const string ProviderName = "Windows";

    public WindowsIdentityInfo GetCurrentIdentity()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsIdentityInfo(ProviderName, identity.Name, Environment.UserName);
    }
}
