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
    string? Model = null);
