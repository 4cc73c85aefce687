namespace LanneVio.Platform;

/// <summary>
/// Encrypts small secrets for the current user.
/// </summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] data, byte[]? optionalEntropy);

    byte[] Unprotect(byte[] protectedData, byte[]? optionalEntropy);
}
