namespace LanneVio;

/// <summary>
/// Default model per provider, from Settings:AiProviderModels (first entry of each list) or the
/// built-in defaults. Azure OpenAI has no built-in default: its model is the deployment name.
/// </summary>
internal static class AiProviders
{
    private static readonly Dictionary<string, string> _builtInDefaultModels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["OpenAI"] = "gpt-4.1-mini",
        ["AzureOpenAI"] = string.Empty,
        ["Anthropic"] = "claude-3-5-haiku-latest",
        ["Gemini"] = "gemini-2.0-flash",
        ["Ollama"] = "llama3.1"
    };

    private static Dictionary<string, string> _configuredDefaultModels = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Takes provider → model list; the first non-blank model of each list becomes its default.
    /// </summary>
    public static void ApplyConfiguredModels(Dictionary<string, string[]>? providerModels)
    {
        var configured = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in providerModels ?? new Dictionary<string, string[]>())
        {
            var firstModel = pair.Value?.FirstOrDefault(model => !string.IsNullOrWhiteSpace(model));
            if (firstModel is not null)
            {
                configured[pair.Key.Trim()] = firstModel.Trim();
            }
        }

        _configuredDefaultModels = configured;
    }

    /// <summary>
    /// The configured or built-in default model, or an empty string for an unknown provider.
    /// </summary>
    public static string GetDefaultModel(string providerName)
    {
        var name = providerName?.Trim() ?? string.Empty;
        if (_configuredDefaultModels.TryGetValue(name, out var configured))
        {
            return configured;
        }

        return _builtInDefaultModels.TryGetValue(name, out var builtIn) ? builtIn : string.Empty;
    }
}
