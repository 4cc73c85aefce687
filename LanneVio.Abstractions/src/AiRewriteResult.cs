namespace LanneVio.Abstractions;

/// <summary>
/// Content and ErrorMessage are non-nullable whatever Success is; metadata fields default to null.
/// </summary>
public sealed record AiRewriteResult(
    bool Success,
    string Content,
    string ErrorMessage,
    // Optional provider metadata
    string? FinishReason = null,
    int? PromptTokens = null,
    int? CompletionTokens = null,
    int? TotalTokens = null,
    string? RawResponseBody = null,
    string? ProviderName = null,
    string? Model = null)
{
    /// <summary>
    /// The form the assistants build results in; <paramref name="type"/> is the error code when no
    /// error message is given.
    /// </summary>
    public AiRewriteResult(bool success, string? responseText = null, string? errorMessage = null, string? type = null,
        string? finishReason = null, int? promptTokens = null, int? completionTokens = null, int? totalTokens = null,
        string? rawResponseBody = null, string? providerName = null, string? modelUsed = null)
        : this(success, responseText ?? string.Empty, errorMessage ?? type ?? string.Empty, finishReason,
            promptTokens, completionTokens, totalTokens, rawResponseBody, providerName, modelUsed)
    {
    }

    public bool IsError => !Success;
}
