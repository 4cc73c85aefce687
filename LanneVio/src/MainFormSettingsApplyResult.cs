/*
 * Groups four boolean flags into one immutable record compared by value.
 */
namespace LanneVio;
internal sealed record MainFormSettingsApplyResult(
    bool ShowMissingGitHubCredentialsWarning,
    bool ShowMissingAiApiKeyWarning,
    bool LanguageChanged,
    bool SettingsSaved);
