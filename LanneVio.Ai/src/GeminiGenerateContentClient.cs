/*
 * Sends one prompt to the Gemini generateContent endpoint and returns the reply text, the finish
 * reason and token usage. SendAsync builds a model-specific URI that carries the API key as a
 * query parameter. It posts a single-part content body with temperature and output-token settings,
 * and always reads the response body so it can be returned raw. Successful bodies go to
 * ParseGenerateContentResult, which reads the first candidate and usageMetadata, using TryReadInt
 * for the counts. Any field it cannot find stays null.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;

namespace LanneVio.Ai;

public sealed class GeminiGenerateContentRequest
{
    /// <summary>
    /// Base URL that the model name is appended to; surrounding whitespace and trailing slashes are
    /// removed before use.
    /// </summary>
    public required string BaseEndpoint { get; init; }

    public required string ApiKey { get; init; }

    public required string Model { get; init; }

    public required string Prompt { get; init; }

    public double Temperature { get; init; }

    public int MaxOutputTokens { get; init; } = 1200;
}

public static class GeminiGenerateContentClient
{
    public const string DefaultBaseEndpoint = "https://generativelanguage.googleapis.com/v1beta/models";

    public static async Task<GeminiGenerateContentResult> SendAsync(
        HttpClient httpClient,
        GeminiGenerateContentRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(request);

        var endpoint = request.BaseEndpoint.Trim().TrimEnd('/');
        // The key is escaped because it is placed in the query string, while the model name is
        // inserted exactly as given.
        var requestUri = $"{endpoint}/{request.Model}:generateContent?key={Uri.EscapeDataString(request.ApiKey)}";

        var requestBody = new JsonObject
        {
            ["contents"] = new JsonArray
            {
                new JsonObject
                {
                    ["parts"] = new JsonArray
                    {
                        new JsonObject
                        {
                            ["text"] = request.Prompt
                        }
                    }
                }
            },
            ["generationConfig"] = new JsonObject
            {
                ["temperature"] = request.Temperature,
                ["maxOutputTokens"] = request.MaxOutputTokens
            }
        };

        using var content = new StringContent(requestBody.ToJsonString(), Encoding.UTF8, "application/json");
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, requestUri)
        {
            Content = content
        };

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check, so failed calls still hand it back as
        // RawResponseBody for diagnosis.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return new GeminiGenerateContentResult(
                Success: false,
                StatusCode: (int)response.StatusCode,
                OutputText: null,
                FinishReason: null,
                PromptTokenCount: null,
                CandidatesTokenCount: null,
                TotalTokenCount: null,
                RawResponseBody: responseBody);
        }

        return ParseGenerateContentResult(responseBody, (int)response.StatusCode);
    }

    private static GeminiGenerateContentResult ParseGenerateContentResult(
        string responseBody,
        int statusCode)
    {
        // Success stays true even when the body cannot be parsed, because the catch returns the
        // raw body with every parsed field null.
        try
        {
            var root = JsonNode.Parse(responseBody);
            // Only the first candidate and its first part are read; a missing property anywhere
            // along the chain gives null.
            var outputText = root?["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.GetValue<string>();
            var finishReason = root?["candidates"]?[0]?["finishReason"]?.GetValue<string>();
            // Each token count is read on its own, so a response without usageMetadata still
            // yields its text and finish reason.
            var promptTokenCount = TryReadInt(root?["usageMetadata"]?["promptTokenCount"]);
            var candidatesTokenCount = TryReadInt(root?["usageMetadata"]?["candidatesTokenCount"]);
            var totalTokenCount = TryReadInt(root?["usageMetadata"]?["totalTokenCount"]);

            return new GeminiGenerateContentResult(
                Success: true,
                StatusCode: statusCode,
                OutputText: outputText,
                FinishReason: finishReason,
                PromptTokenCount: promptTokenCount,
                CandidatesTokenCount: candidatesTokenCount,
                TotalTokenCount: totalTokenCount,
                RawResponseBody: responseBody);
        }
        catch (System.Text.Json.JsonException)
        {
            return new GeminiGenerateContentResult(
                Success: true,
                StatusCode: statusCode,
                OutputText: null,
                FinishReason: null,
                PromptTokenCount: null,
                CandidatesTokenCount: null,
                TotalTokenCount: null,
                RawResponseBody: responseBody);
        }
    }

    /// <summary>
    /// Accepts either a JSON number or a numeric string and returns null for anything else: 42
    /// gives 42, "42" gives 42, while 4.5, "" or an object give null.
    /// </summary>
    private static int? TryReadInt(JsonNode? node)
    {
        if (node is not JsonValue jsonValue)
        {
            return null;
        }

        if (jsonValue.TryGetValue<int>(out var intValue))
        {
            return intValue;
        }

        // Blank strings are rejected before int.TryParse, and a string such as "abc" falls through
        // to null.
        if (jsonValue.TryGetValue<string>(out var strValue) &&
            !string.IsNullOrWhiteSpace(strValue) &&
            int.TryParse(strValue, out var parsedValue))
        {
            return parsedValue;
        }

        return null;
    }
}
