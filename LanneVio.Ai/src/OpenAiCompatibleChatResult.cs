/*
 * Carries one chat call's outcome; fields after Content default to null when not given.
 */
namespace LanneVio.Ai;

public sealed record OpenAiCompatibleChatResult(
    bool Success,
    int StatusCode,
    string? Content,
    string? FinishReason = null,
    int? PromptTokens = null,
    int? CompletionTokens = null,
    int? TotalTokens = null,
    string? RawResponseBody = null)
{
    /// <summary>
    /// Returns Success as is, without checking StatusCode.
    /// </summary>
    public bool IsSuccessStatusCode => Success;
}
