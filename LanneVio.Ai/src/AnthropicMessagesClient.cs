/*
 * Sends one prompt to the Anthropic Messages API and returns the text of the first content block.
 * The request object holds the endpoint, credentials and generation settings. SendAsync turns it
 * into a JSON body with a system string and a single user message, then posts it with the key and
 * version headers. It maps the HTTP outcome into a result that carries a success flag, the status
 * code and the output text.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;

namespace LanneVio.Ai;

public sealed class AnthropicMessagesRequest
{
    public required string Endpoint { get; init; }

    public required string ApiKey { get; init; }

    public required string Model { get; init; }

    public required string SystemInstruction { get; init; }

    public required string UserPrompt { get; init; }

    public double Temperature { get; init; }

    /// <summary>
    /// Sent as max_tokens in every request, so 500 applies unless the caller sets another value.
    /// </summary>
    public int MaxTokens { get; init; } = 500;

    public string AnthropicVersion { get; init; } = "2023-06-01";
}

public static class AnthropicMessagesClient
{
    public const string DefaultEndpoint = "https://api.anthropic.com/v1/messages";

    public static async Task<AnthropicMessagesResult> SendAsync(
        HttpClient httpClient,
        AnthropicMessagesRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(request);

        // The system instruction goes in a top-level field rather than as a message, and the
        // messages array always holds exactly one user entry.
        var jsonBody = new JsonObject
        {
            ["model"] = request.Model,
            ["max_tokens"] = request.MaxTokens,
            ["temperature"] = request.Temperature,
            ["system"] = request.SystemInstruction,
            ["messages"] = new JsonArray
            {
                new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = request.UserPrompt
                }
            }
        };

        using var httpContent = new StringContent(
            jsonBody.ToJsonString(),
            Encoding.UTF8,
            "application/json");
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, request.Endpoint)
        {
            Content = httpContent
        };

        // Authentication and the API version travel as request headers, not in the JSON body.
        httpRequest.Headers.Add("x-api-key", request.ApiKey);
        httpRequest.Headers.Add("anthropic-version", request.AnthropicVersion);

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        // On a non-success status the body is never read, so callers get only the status code and
        // a null OutputText.
        if (!response.IsSuccessStatusCode)
        {
            return new AnthropicMessagesResult(
                Success: false,
                StatusCode: (int)response.StatusCode,
                OutputText: null);
        }

        var jsonResponse = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // If a successful body is not valid JSON, Parse throws and the exception reaches the
        // caller instead of becoming a result.
        var root = JsonNode.Parse(jsonResponse);
        // Only the first entry of the content array is read, and a missing content or text
        // property yields null text while Success stays true.
        var outputText = root?["content"]?[0]?["text"]?.GetValue<string>();

        return new AnthropicMessagesResult(
            Success: true,
            StatusCode: (int)response.StatusCode,
            OutputText: outputText);
    }
}
