/*
 * Sends one system-plus-user chat prompt to a chat-completions HTTP endpoint and turns the reply
 * into a result record. SendAsync validates the request, builds the JSON body with BuildPayload,
 * sets credentials with ApplyAuthentication, posts it, and on a success status hands the body to
 * ParseChatCompletionResult, which reads the first choice and the token usage through TryReadInt.
 * A non-success status returns a failed result that carries only the status code and the raw body.
 * BuildAzureChatCompletionsEndpoint is a separate helper whose output can be passed in as the
 * request's Endpoint.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanneVio.Ai;

public static class OpenAiCompatibleChatClient
{
    public const string DefaultOpenAiChatCompletionsEndpoint = "https://api.openai.com/v1/chat/completions";
    /// <summary>
    /// Matched case-insensitively against ApiKeyHeaderName to choose between this key header and a
    /// bearer Authorization header.
    /// </summary>
    public const string AzureApiKeyHeaderName = "api-key";

    /// <summary>
    /// Transport errors and cancellation are not caught and reach the caller; only HTTP status
    /// failures are turned into a result with Success false.
    /// </summary>
    public static async Task<OpenAiCompatibleChatResult> SendAsync(
        HttpClient httpClient,
        OpenAiCompatibleChatRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(request);

        // Whitespace-only values are rejected too; the exception names request because the bad
        // value sits in one of its properties.
        if (string.IsNullOrWhiteSpace(request.Endpoint))
        {
            throw new ArgumentException("Endpoint cannot be empty.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.ApiKey))
        {
            throw new ArgumentException("ApiKey cannot be empty.", nameof(request));
        }

        var payload = BuildPayload(request);
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, request.Endpoint)
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };

        ApplyAuthentication(httpRequest, request);

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that error responses keep their raw text in
        // the result.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            return new OpenAiCompatibleChatResult(
                Success: false,
                StatusCode: (int)response.StatusCode,
                Content: null,
                FinishReason: null,
                PromptTokens: null,
                CompletionTokens: null,
                TotalTokens: null,
                RawResponseBody: responseBody);
        }

        return ParseChatCompletionResult(responseBody, (int)response.StatusCode);
    }

    /// <summary>
    /// Example: endpoint "  base/ " with deployment " gpt " gives
    /// "base/openai/deployments/gpt/chat/completions?api-version=" followed by apiVersion.
    /// </summary>
    public static string BuildAzureChatCompletionsEndpoint(
        string endpoint,
        string deployment,
        string apiVersion = "2024-10-21")
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new ArgumentException("Endpoint cannot be empty.", nameof(endpoint));
        }

        if (string.IsNullOrWhiteSpace(deployment))
        {
            throw new ArgumentException("Deployment cannot be empty.", nameof(deployment));
        }

        var trimmed = endpoint.Trim().TrimEnd('/');
        // An endpoint that already holds the deployments path is used as given, so the deployment
        // argument then only has to pass the emptiness check.
        if (trimmed.Contains("/openai/deployments/", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed + "?api-version=" + apiVersion;
        }

        return $"{trimmed}/openai/deployments/{deployment.Trim()}/chat/completions?api-version={apiVersion}";
    }

    private static void ApplyAuthentication(HttpRequestMessage httpRequest, OpenAiCompatibleChatRequest request)
    {
        // Any other value, including null, falls through to a bearer token; the header name is
        // never sent as given, only the constant.
        if (string.Equals(request.ApiKeyHeaderName, AzureApiKeyHeaderName, StringComparison.OrdinalIgnoreCase))
        {
            httpRequest.Headers.Add(AzureApiKeyHeaderName, request.ApiKey);
            return;
        }

        httpRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", request.ApiKey);
    }

    private static JsonObject BuildPayload(OpenAiCompatibleChatRequest request)
    {
        // The messages array always has exactly two entries, system first and then user, and
        // temperature is always sent, 0.2 unless the caller sets it.
        var payload = new JsonObject
        {
            ["temperature"] = request.Temperature,
            ["messages"] = new JsonArray
            {
                new JsonObject
                {
                    ["role"] = "system",
                    ["content"] = request.SystemInstruction
                },
                new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = request.UserPrompt
                }
            }
        };

        // The model field is left out when IncludeModel is false or Model is blank, and is trimmed
        // otherwise.
        if (request.IncludeModel && !string.IsNullOrWhiteSpace(request.Model))
        {
            payload["model"] = request.Model.Trim();
        }

        if (request.MaxTokens is int maxTokens)
        {
            payload["max_tokens"] = maxTokens;
        }

        if (request.ResponseFormat is not null)
        {
            // Round-tripping through text makes a detached copy, since a JsonNode that already has
            // a parent cannot be attached to another tree.
            payload["response_format"] = JsonNode.Parse(request.ResponseFormat.ToJsonString());
        }

        return payload;
    }

    /// <summary>
    /// Called only after a success status, so every path reports Success true; missing choices or
    /// unparseable JSON just leave the parsed fields null.
    /// </summary>
    private static OpenAiCompatibleChatResult ParseChatCompletionResult(string responseBody, int statusCode)
    {
        try
        {
            var parsed = JsonNode.Parse(responseBody);
            var choices = parsed?["choices"] as JsonArray;
            if (choices is null || choices.Count == 0)
            {
                return new OpenAiCompatibleChatResult(
                    Success: true,
                    StatusCode: statusCode,
                    Content: null,
                    FinishReason: null,
                    PromptTokens: null,
                    CompletionTokens: null,
                    TotalTokens: null,
                    RawResponseBody: responseBody);
            }

            // Only the first choice is read and any others are ignored.
            var firstChoice = choices[0];
            var content = firstChoice?["message"]?["content"]?.GetValue<string>();
            var finishReason = firstChoice?["finish_reason"]?.GetValue<string>();

            // Each usage count is read on its own, so one missing or malformed field does not
            // clear the others.
            var promptTokens = TryReadInt(parsed?["usage"]?["prompt_tokens"]);
            var completionTokens = TryReadInt(parsed?["usage"]?["completion_tokens"]);
            var totalTokens = TryReadInt(parsed?["usage"]?["total_tokens"]);

            return new OpenAiCompatibleChatResult(
                Success: true,
                StatusCode: statusCode,
                Content: content,
                FinishReason: finishReason,
                PromptTokens: promptTokens,
                CompletionTokens: completionTokens,
                TotalTokens: totalTokens,
                RawResponseBody: responseBody);
        }
        catch (JsonException)
        {
            return new OpenAiCompatibleChatResult(
                Success: true,
                StatusCode: statusCode,
                Content: null,
                FinishReason: null,
                PromptTokens: null,
                CompletionTokens: null,
                TotalTokens: null,
                RawResponseBody: responseBody);
        }
    }

    /// <summary>
    /// Accepts a JSON integer or a string holding one: 42 and "42" both give 42, while 4.5, "4.5",
    /// an empty string, an object or null give null.
    /// </summary>
    private static int? TryReadInt(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<int>(out var intValue))
        {
            return intValue;
        }

        if (value.TryGetValue<string>(out var textValue) &&
            !string.IsNullOrWhiteSpace(textValue) &&
            int.TryParse(textValue, out var parsedText))
        {
            return parsedText;
        }

        return null;
    }
}

public sealed class OpenAiCompatibleChatRequest
{
    public required string Endpoint { get; init; }
    public required string ApiKey { get; init; }
    public string? Model { get; init; }
    public string? ApiKeyHeaderName { get; init; }
    public required string SystemInstruction { get; init; }
    public required string UserPrompt { get; init; }
    /// <summary>
    /// Used as the payload temperature unless overridden.
    /// </summary>
    public double Temperature { get; init; } = 0.2;
    public int? MaxTokens { get; init; }
    public JsonNode? ResponseFormat { get; init; }
    /// <summary>
    /// Defaults to sending the model field; set it false to leave the model out of the payload.
    /// </summary>
    public bool IncludeModel { get; init; } = true;
}
