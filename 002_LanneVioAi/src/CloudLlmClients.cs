using System.Net.Http.Headers;
using System.Text.Json;

namespace LanneVio.Ai;

/// <summary>Anthropic Messages API (<c>/v1/messages</c>).</summary>
/// <param name="IsSuccessStatusCode">Whether the HTTP status code indicates success (2xx).</param>
/// <param name="StatusCode">HTTP status code from Anthropic.</param>
/// <param name="Content">Either assistant text for 2xx, or a trimmed error message snippet for non-success.</param>
public sealed record AnthropicMessagesResult(
    bool IsSuccessStatusCode,
    int StatusCode,
    string? Content);

/// <summary>
/// Google Gemini <c>generateContent</c>.
/// </summary>
/// <param name="IsSuccessStatusCode">Whether the HTTP status code indicates success (2xx).</param>
/// <param name="StatusCode">HTTP status code from the API.</param>
/// <param name="Content">Model text on success; error snippet or error description on failure.</param>
/// <param name="FinishReason">Primary candidate <c>finishReason</c>, when reported.</param>
/// <param name="PromptTokens">Prompt token count from <c>usageMetadata</c>, when present.</param>
/// <param name="CompletionTokens">Candidate tokens from <c>usageMetadata</c>, when present.</param>
/// <param name="TotalTokens">Total token count when the service returns it.</param>
/// <param name="RawResponseBody">Full JSON body for diagnostics, when captured.</param>
public sealed record GeminiGenerateContentResult(
    bool IsSuccessStatusCode,
    int StatusCode,
    string? Content,
    string? FinishReason = null,
    int? PromptTokens = null,
    int? CompletionTokens = null,
    int? TotalTokens = null,
    string? RawResponseBody = null);

/// <summary>Ollama <c>POST /api/generate</c> (non-streaming).</summary>
/// <param name="IsSuccessStatusCode">Whether the HTTP status code indicates success (2xx).</param>
/// <param name="StatusCode">HTTP status code from Ollama.</param>
/// <param name="ResponseText">Generated text on success; error snippet or error description on failure.</param>
public sealed record OllamaGenerateResult(
    bool IsSuccessStatusCode,
    int StatusCode,
    string? ResponseText);
