namespace LanneVio;

internal sealed record MainFormSettingsState
{
    public string Language { get; init; } = "en";
    public bool AiFeatureLicensed { get; init; }
    public bool AutoBasics { get; init; }
    public LanneVio.GitHub.GitHubAuthMode GitHubAuthMode { get; init; }
    public string GitHubUsername { get; init; } = string.Empty;
    public string GitHubPassword { get; init; } = string.Empty;
    public string GitHubToken { get; init; } = string.Empty;
    public string ActiveDatabaseProfile { get; init; } = string.Empty;
    public string DatabasePath { get; init; } = string.Empty;
    public string ResolvedDatabasePath { get; init; } = string.Empty;
    public System.Collections.Generic.IReadOnlyList<DatabaseProfileOption> DatabaseProfiles { get; init; } = System.Array.Empty<DatabaseProfileOption>();
    public bool AiEnabled { get; init; }
    public string AiProvider { get; init; } = "OpenAI";
    public string AiModel { get; init; } = string.Empty;
    public int AiMaxSelectedNodes { get; init; } = 5;
    public int AiMinConfidencePercent { get; init; } = 60;
    public string AiEndpoint { get; init; } = string.Empty;
    public string AiApiKey { get; init; } = string.Empty;
}
