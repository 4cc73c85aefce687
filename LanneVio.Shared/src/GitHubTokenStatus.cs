namespace LanneVio.Shared;

/// <summary>
/// Represents the validation status of a GitHub personal-access token.
/// </summary>
public sealed record GitHubTokenStatus(
    bool IsPresent,
    bool IsValid,
    bool HasRepoAccess,
    string[] Scopes,
    string Message);
