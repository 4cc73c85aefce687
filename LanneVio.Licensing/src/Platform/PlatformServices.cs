/*
 * Provides the platform's ISecretProtector and IExternalStateStore as shared static instances.
 * Secrets are encrypted with DPAPI for the current user, and named values are kept in the current
 * user's registry. The instances are created whether or not IsSupported is true.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace LanneVio.Platform;

/// <summary>
/// The platform's secret protector (DPAPI, current user) and external state store (the current
/// user's registry). Windows and Mono both provide them.
/// </summary>
public static class PlatformServices
{
    /// <summary>
    /// Windows is detected directly, and Mono is recognised by the presence of its Mono.Runtime
    /// type.
    /// </summary>
    public static bool IsSupported =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || Type.GetType("Mono.Runtime") is not null;

    public static ISecretProtector SecretProtector { get; } = new DpapiSecretProtector();

    public static IExternalStateStore StateStore { get; } = new RegistryStateStore();

    private sealed class DpapiSecretProtector : ISecretProtector
    {
        public byte[] Protect(byte[] data, byte[]? optionalEntropy) =>
            ProtectedData.Protect(data, optionalEntropy, DataProtectionScope.CurrentUser);

        /// <summary>
        /// Decryption needs the same user and the same entropy that were used to protect the data;
        /// otherwise ProtectedData throws a CryptographicException.
        /// </summary>
        public byte[] Unprotect(byte[] protectedData, byte[]? optionalEntropy) =>
            ProtectedData.Unprotect(protectedData, optionalEntropy, DataProtectionScope.CurrentUser);
    }

    /// <summary>
    /// Values live under HKCU\Software\Cynomex Consulting\LanneVio.
    /// </summary>
    private sealed class RegistryStateStore : IExternalStateStore
    {
        private const string _keyPath = @"Software\Cynomex Consulting\LanneVio";

        public string? Read(string name)
        {
            // OpenSubKey returns null before the key exists, so a read before any write gives
            // null; a value that is not a string also gives null.
            using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
            return key?.GetValue(name) as string;
        }

        public void Write(string name, string value)
        {
            // CreateSubKey opens the key or creates it, so the first write needs no setup.
            using var key = Registry.CurrentUser.CreateSubKey(_keyPath);
            key.SetValue(name, value);
        }
    }
}
