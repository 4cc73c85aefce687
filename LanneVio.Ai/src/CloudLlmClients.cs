using System.Net.Http.Headers;
using System.Text.Json;

namespace LanneVio.Ai;

/// <summary>Anthropic Messages API (<c>/v1/messages</c>).</summary>
/// <param name="Success">Whether the HTTP status code indicates success (2xx).</param>
/// <param name="StatusCode">HTTP status code from Anthropic.</param>
/// <param name="OutputText">Either assistant text for 2xx, or a trimmed error message snippet for non-success.</param>
public sealed record AnthropicMessagesResult(
    bool Success,
    int StatusCode,
    string? OutputText)
{
    public bool IsSuccessStatusCode => Success;
    public string? Content => OutputText;
}

/// <summary>
/// Google Gemini <c>generateContent</c>.
/// </summary>
/// <param name="Success">Whether the HTTP status code indicates success (2xx).</param>
/// <param name="StatusCode">HTTP status code from the API.</param>
/// <param name="OutputText">Model text on success; error snippet or error description on failure.</param>
/// <param name="FinishReason">Primary candidate <c>finishReason</c>, when reported.</param>
/// <param name="PromptTokenCount">Prompt token count from <c>usageMetadata</c>, when present.</param>
/// <param name="CandidatesTokenCount">Candidate tokens from <c>usageMetadata</c>, when present.</param>
/// <param name="TotalTokenCount">Total token count when the service returns it.</param>
/// <param name="RawResponseBody">Full JSON body for diagnostics, when captured.</param>
public sealed record GeminiGenerateContentResult(
    bool Success,
    int StatusCode,
    string? OutputText,
    string? FinishReason = null,
    int? PromptTokenCount = null,
    int? CandidatesTokenCount = null,
    int? TotalTokenCount = null,
    string? RawResponseBody = null)
{
    public bool IsSuccessStatusCode => Success;
    public string? Content => OutputText;
    public int? PromptTokens => PromptTokenCount;
    public int? CompletionTokens => CandidatesTokenCount;
    public int? TotalTokens => TotalTokenCount;
}

/// <summary>Ollama <c>POST /api/generate</c> (non-streaming).</summary>
/// <param name="Success">Whether the HTTP status code indicates success (2xx).</param>
/// <param name="StatusCode">HTTP status code from Ollama.</param>
/// <param name="OutputText">Generated text on success; error snippet or error description on failure.</param>
public sealed record OllamaGenerateResult(
    bool Success,
    int StatusCode,
    string? OutputText)
{
    public bool IsSuccessStatusCode => Success;
    public string? ResponseText => OutputText;
}
