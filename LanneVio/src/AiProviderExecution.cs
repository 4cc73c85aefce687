using System.Text.Json.Nodes;
using LanneVio.Abstractions;

namespace LanneVio;

/// <summary>
/// Shared per-tone request settings and result building for the AI providers.
/// </summary>
internal static class AiProviderExecution
{
    /// <summary>
    /// Token limit for a tone: the JSON selection tones (matching, customizer selection) get
    /// <paramref name="selectionMaxTokens"/>, the CV manipulator <paramref name="manipulatorMaxTokens"/>,
    /// and the plain-text tones <paramref name="textMaxTokens"/>.
    /// </summary>
    public static int ResolveMaxTokens(string tone, int selectionMaxTokens, int manipulatorMaxTokens, int textMaxTokens)
    {
        if (IsTone(tone, AiPromptTones.AiAssistedCvManipulator))
        {
            return manipulatorMaxTokens;
        }

        return IsPlainTextTone(tone) ? textMaxTokens : selectionMaxTokens;
    }

    /// <summary>
    /// The OpenAI JSON-object response format for the tones whose prompts ask for JSON; null for
    /// the tones that ask for plain text.
    /// </summary>
    public static JsonNode? CreateJsonObjectResponseFormat(string tone)
    {
        if (IsTone(tone, AiPromptTones.AiAssistedCvManipulator) || IsPlainTextTone(tone))
        {
            return null;
        }

        return new JsonObject { ["type"] = "json_object" };
    }

    public static AiRewriteResult CreateHttpFailureResult(string providerName, int statusCode, IAppLogger logger)
    {
        logger.LogWarning("{Provider} svarte med HTTP {StatusCode}.", providerName, statusCode);
        return new AiRewriteResult(success: false, errorMessage: $"http-{statusCode}");
    }

    /// <summary>
    /// A reply without text is a failure with the code "invalid-response".
    /// </summary>
    public static AiRewriteResult CreateSuccessOrEmptyResponseResult(
        string? content,
        string? finishReason = null,
        int? promptTokens = null,
        int? completionTokens = null,
        int? totalTokens = null,
        string? rawResponseBody = null)
    {
        return new AiRewriteResult(
            success: !string.IsNullOrWhiteSpace(content),
            responseText: content,
            errorMessage: string.IsNullOrWhiteSpace(content) ? AiErrorCodes.InvalidResponse : null,
            finishReason: finishReason,
            promptTokens: promptTokens,
            completionTokens: completionTokens,
            totalTokens: totalTokens,
            rawResponseBody: rawResponseBody);
    }

    public static AiRewriteResult CreateExceptionResult(string providerName, Exception exception, IAppLogger logger)
    {
        logger.LogError(exception, "AI-kall til {Provider} feilet.", providerName);
        return new AiRewriteResult(success: false, errorMessage: exception.Message);
    }

    private static bool IsPlainTextTone(string tone)
    {
        return IsTone(tone, AiPromptTones.HeuristicAnalyzer) || IsTone(tone, AiPromptTones.ValidationAssistant);
    }

    private static bool IsTone(string tone, string expected)
    {
        return string.Equals(tone, expected, StringComparison.OrdinalIgnoreCase);
    }
}
