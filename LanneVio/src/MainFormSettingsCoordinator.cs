/*
 * Turns the stored application configuration into an editable settings-form state and writes such
 * a state back. Load reads config.Settings, the GitHub secret store, the AI key store and the
 * database profiles, and fills defaults for unset values. Apply writes the state into the same
 * Settings object, saves the secrets, then persists the whole config through the configuration
 * service. Both use the same language normalization, which maps its own output to itself, so Load
 * followed by Apply keeps the language code stable.
 */
using LanneVio.Abstractions;
using LanneVio.GitHub;
using LanneVio.MyApplication;

namespace LanneVio;

internal sealed class MainFormSettingsCoordinator
{
    private readonly GitHubCredentialStore _gitHubCredentialStore;
    private readonly AiApiKeyStore _aiApiKeyStore;
    private readonly ConfigurationService _configurationService;

    /// <summary>
    /// All three dependencies are required, so a null argument fails here instead of later inside
    /// Load or Apply.
    /// </summary>
    public MainFormSettingsCoordinator(
        GitHubCredentialStore gitHubCredentialStore,
        AiApiKeyStore aiApiKeyStore,
        ConfigurationService configurationService)
    {
        _gitHubCredentialStore = gitHubCredentialStore ?? throw new ArgumentNullException(nameof(gitHubCredentialStore));
        _aiApiKeyStore = aiApiKeyStore ?? throw new ArgumentNullException(nameof(aiApiKeyStore));
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
    }

    /// <summary>
    /// AI values depend on the license: when the AI feature isn't licensed, AiEnabled is false
    /// whatever the setting says, and the API key store is never read, so the key is empty.
    /// </summary>
    public MainFormSettingsState Load(AppConfig config, ILicenseContext license)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(config.Settings);
        ArgumentNullException.ThrowIfNull(license);

        var settings = config.Settings;
        var aiFeatureLicensed = LicensedFeatures.IsAiFeatureLicensed(license);
        var credentials = _gitHubCredentialStore.Load();
        // The provider gets its default first, so an unset model falls back to that provider's
        // default model.
        var aiProvider = settings.AiProvider ?? "OpenAI";
        // Without a Database section these give an empty profile name and a blank profile, so the
        // path fallback below still has an object to read.
        var activeProfileName = config.Database?.ResolveActiveProfileName(settings.ActiveDatabaseProfile) ?? string.Empty;
        var effectiveDatabaseProfile = config.Database?.ResolveActiveProfile(settings.ActiveDatabaseProfile) ?? new DatabaseProfileSettings();

        // ResolvedDatabasePath prefers a non-blank DatabasePath setting and otherwise uses the
        // active profile's path. For example, DatabasePath "  " with profile path "data.db" gives
        // "data.db", while DatabasePath itself keeps "  ". With no Database section, the profile
        // list is an empty array.
        return new MainFormSettingsState
        {
            Language = NormalizeLanguage(settings.Language),
            AiFeatureLicensed = aiFeatureLicensed,
            AutoBasics = settings.AutoBasics ?? false,
            GitHubAuthMode = GitHubAuthModeParser.Parse(settings.GitHubAuthMode),
            GitHubUsername = settings.GitHubUsername ?? string.Empty,
            GitHubPassword = credentials.Password ?? string.Empty,
            GitHubToken = credentials.Token ?? string.Empty,
            ActiveDatabaseProfile = activeProfileName,
            DatabasePath = settings.DatabasePath ?? string.Empty,
            ResolvedDatabasePath = !string.IsNullOrWhiteSpace(settings.DatabasePath)
                ? settings.DatabasePath
                : effectiveDatabaseProfile.DatabasePath ?? string.Empty,
            DatabaseProfiles = config.Database?.GetProfileNames()
                .Select(profileName =>
                {
                    // Each listed profile is resolved by its own name, not by the active one.
                    // config.Database is non-null here because the lambda only runs when the outer
                    // ?. found it.
                    var effectiveProfile = config.Database.ResolveActiveProfile(profileName);
                    return new DatabaseProfileOption(
                        profileName,
                        effectiveProfile.Provider ?? string.Empty,
                        effectiveProfile.DatabasePath ?? string.Empty,
                        effectiveProfile.Enabled);
                })
                .ToArray() ?? Array.Empty<DatabaseProfileOption>(),
            AiEnabled = aiFeatureLicensed && (settings.AiEnabled ?? false),
            AiProvider = aiProvider,
            AiModel = settings.AiModel ?? AiProviders.GetDefaultModel(aiProvider),
            AiMaxSelectedNodes = settings.AiCustomizeMaxSelectedNodes ?? 5,
            AiMinConfidencePercent = settings.AiCustomizeMinConfidencePercent ?? 60,
            AiEndpoint = settings.AiEndpoint ?? string.Empty,
            AiApiKey = aiFeatureLicensed ? _aiApiKeyStore.Load() ?? string.Empty : string.Empty
        };
    }

    /// <summary>
    /// Changes config.Settings in place before saving, so the in-memory settings stay changed
    /// whatever the save returns.
    /// </summary>
    public MainFormSettingsApplyResult Apply(AppConfig config, MainFormSettingsState state)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(config.Settings);
        ArgumentNullException.ThrowIfNull(state);

        var settings = config.Settings;
        // This is read before Language is overwritten, and comparing it with the new value gives
        // the language-changed flag. For example, stored "nb" and chosen "nb-NO" both normalize to
        // "nb-NO", so no change is reported.
        var previousLanguage = NormalizeLanguage(settings.Language);
        var normalizedLanguage = NormalizeLanguage(state.Language);

        settings.Language = normalizedLanguage;
        settings.AutoBasics = state.AutoBasics;
        settings.GitHubAuthMode = GitHubAuthModeParser.ToSettingValue(state.GitHubAuthMode);
        // Blank input is stored as null and other input trimmed, so whitespace-only input clears
        // the setting.
        settings.GitHubUsername = Normalize(state.GitHubUsername);
        settings.ActiveDatabaseProfile = Normalize(state.ActiveDatabaseProfile);
        settings.DatabasePath = Normalize(state.DatabasePath);

        // Mode None clears both secrets. Any other mode stores both the password and the token,
        // not only the one that mode uses.
        _gitHubCredentialStore.Save(state.GitHubAuthMode switch
        {
            GitHubAuthMode.None => new GitHubCredentialSecrets(null, null),
            _ => new GitHubCredentialSecrets(state.GitHubPassword, state.GitHubToken)
        });

        // When the AI feature isn't licensed, the stored AI choices are left as they were except
        // that AI is forced off, and the key store is not written.
        if (state.AiFeatureLicensed)
        {
            settings.AiEnabled = state.AiEnabled;
            settings.AiProvider = Normalize(state.AiProvider);
            settings.AiModel = Normalize(state.AiModel);
            settings.AiCustomizeMaxSelectedNodes = state.AiMaxSelectedNodes;
            settings.AiCustomizeMinConfidencePercent = state.AiMinConfidencePercent;
            settings.AiEndpoint = Normalize(state.AiEndpoint);
            // The key is passed as given, without the Normalize step applied to the other AI
            // fields.
            _aiApiKeyStore.Save(state.AiApiKey);
        }
        else
        {
            settings.AiEnabled = false;
        }

        // The config is persisted only after all in-memory and secret-store writes are done.
        var saved = _configurationService.Save(config);

        // The missing-key flag checks the state's key, so a licensed, enabled AI with a blank key
        // is reported even when the save happened.
        return new MainFormSettingsApplyResult(
            HasMissingGitHubCredentials(state),
            state.AiFeatureLicensed
            && state.AiEnabled
            && string.IsNullOrWhiteSpace(state.AiApiKey),
            !string.Equals(previousLanguage, normalizedLanguage, StringComparison.OrdinalIgnoreCase),
            saved);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true for Token mode with a blank token, or
    /// Password mode with a blank username or password. Other modes never report missing
    /// credentials.
    /// </summary>
    private static bool HasMissingGitHubCredentials(MainFormSettingsState state) =>
        state.GitHubAuthMode == GitHubAuthMode.Token && string.IsNullOrWhiteSpace(state.GitHubToken) ||
        state.GitHubAuthMode == GitHubAuthMode.Password && (string.IsNullOrWhiteSpace(state.GitHubUsername) || string.IsNullOrWhiteSpace(state.GitHubPassword));

    /// <summary>
    /// For example, "  main " becomes "main" and "   " becomes null.
    /// </summary>
    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Matches a case-insensitive prefix after trimming, e.g. " DE-at" gives "de-DE" and "uk" gives
    /// "uk-UA". Null or unmatched values such as "fr" give "en".
    /// </summary>
    private static string NormalizeLanguage(string? value)
    {
        var normalized = value?.Trim();

        if (normalized != null)
        {
            if (normalized.StartsWith("nb", StringComparison.OrdinalIgnoreCase))
            {
                return "nb-NO";
            }

            if (normalized.StartsWith("de", StringComparison.OrdinalIgnoreCase))
            {
                return "de-DE";
            }

            if (normalized.StartsWith("sv", StringComparison.OrdinalIgnoreCase))
            {
                return "sv-SE";
            }

            if (normalized.StartsWith("da", StringComparison.OrdinalIgnoreCase))
            {
                return "da-DK";
            }

            if (normalized.StartsWith("uk", StringComparison.OrdinalIgnoreCase))
            {
                return "uk-UA";
            }

            if (normalized.StartsWith("pl", StringComparison.OrdinalIgnoreCase))
            {
                return "pl-PL";
            }
        }

        return "en";
    }
}
