/*
 * Holds GitHub sign-in settings and checks that the chosen auth mode has the fields it needs.
 */
namespace LanneVio.GitHub;

public sealed record GitHubCredentials(
    GitHubAuthMode AuthMode,
    string? Username,
    string? Password,
    string? Token)
{
    /// <summary>
    /// Whitespace-only values count as missing, and any other mode yields false.
    /// </summary>
    public bool HasUsableCredentials => AuthMode switch
    {
        GitHubAuthMode.Token => !string.IsNullOrWhiteSpace(Token),
        GitHubAuthMode.UsernamePassword =>
            !string.IsNullOrWhiteSpace(Username)
            && !string.IsNullOrWhiteSpace(Password),
        _ => false
    };
}

/// <summary>
/// Carries only the secret fields, without mode or username.
/// </summary>
public sealed record GitHubCredentialSecrets(
    string? Password,
    string? Token);
