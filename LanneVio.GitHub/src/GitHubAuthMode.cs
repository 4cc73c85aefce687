namespace LanneVio.GitHub;

/// <summary>
/// How GitHub requests are authenticated. Password is the settings screen's name for
/// UsernamePassword.
/// </summary>
public enum GitHubAuthMode
{
    None = 0,
    Token = 1,
    UsernamePassword = 2,
    Password = UsernamePassword
}

/// <summary>
/// Maps the Settings.GitHubAuthMode string to the enum and back. Null or unknown text is None.
/// </summary>
public static class GitHubAuthModeParser
{
    public static GitHubAuthMode Parse(string? value) =>
        Enum.TryParse<GitHubAuthMode>(value?.Trim(), ignoreCase: true, out var mode) && Enum.IsDefined(typeof(GitHubAuthMode), mode)
            ? mode
            : GitHubAuthMode.None;

    public static string? ToSettingValue(GitHubAuthMode mode) => mode switch
    {
        GitHubAuthMode.Token => "Token",
        GitHubAuthMode.UsernamePassword => "UsernamePassword",
        _ => null
    };
}
