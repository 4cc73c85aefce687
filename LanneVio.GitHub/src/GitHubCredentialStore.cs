using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanneVio.Abstractions;

namespace LanneVio.GitHub;

/// <summary>
/// Keeps the GitHub password and token in github-credentials.dat in the user's LanneVio settings
/// folder, protected with DPAPI for the current user.
/// </summary>
public sealed class GitHubCredentialStore
{
    private readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Cynomex Consulting",
        "LanneVio",
        Filenames.GitHubCredentialsFileName);

    /// <summary>
    /// A missing or unreadable file gives empty secrets.
    /// </summary>
    public GitHubCredentialSecrets Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new GitHubCredentialSecrets(null, null);
            }

            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<GitHubCredentialSecrets>(Encoding.UTF8.GetString(bytes))
                ?? new GitHubCredentialSecrets(null, null);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            return new GitHubCredentialSecrets(null, null);
        }
    }

    /// <summary>
    /// Secrets with neither a password nor a token remove the file.
    /// </summary>
    public void Save(GitHubCredentialSecrets secrets)
    {
        if (string.IsNullOrEmpty(secrets.Password) && string.IsNullOrEmpty(secrets.Token))
        {
            File.Delete(_filePath);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(secrets));
        File.WriteAllBytes(_filePath, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
    }
}
