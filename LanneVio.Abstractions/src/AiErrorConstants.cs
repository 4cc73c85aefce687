namespace LanneVio.Abstractions;

/// <summary>
/// Error codes for AI operations - used to disambiguate failure reasons from strings.
/// </summary>
public static class AiErrorCodes
{
    /// <summary>AI is disabled in user preferences.</summary>
    public const string Disabled = "disabled";

    /// <summary>API key is required but not configured.</summary>
    public const string MissingApiKey = "missing-api-key";

    /// <summary>AI provider was not recognized or is unsupported.</summary>
    public const string UnsupportedProvider = "unsupported-provider";


    /// <summary>Response from AI provider was malformed or did not contain expected data.</summary>
    public const string InvalidResponse = "invalid-response";
}

/// <summary>
/// Prompt tone identifiers for AI system instructions.
/// Each tone selects a specialized prompt template for context-specific guidance.
/// </summary>
public static class AiPromptTones
{
    /// <summary>
    /// Tone for matching job ad keywords against resume skills and identifying gaps.
    /// </summary>
    public const string AiAssistedCvManipulator = nameof(AiAssistedCvManipulator);

    /// <summary>
    /// Tone for AI assistance during CV customization - selecting which skills to emphasize for a job ad.
    /// </summary>
    public const string CustomizerSelection = nameof(CustomizerSelection);

    /// <summary>
    /// Tone for AI explaining a locally detected heuristic text hint (offline privacy path).
    /// </summary>
    public const string HeuristicAnalyzer = nameof(HeuristicAnalyzer);

    /// <summary>
    /// Tone for AI explaining resume validation findings and suggesting fixes.
    /// </summary>
    public const string ValidationAssistant = nameof(ValidationAssistant);
}
