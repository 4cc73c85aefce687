/*
 * Posts a prompt to an Ollama generate endpoint and returns the text found in the response field.
 * SendAsync rejects a blank endpoint and sends the model, prompt and stream flag as JSON. A
 * non-success status becomes a failed result without the body being read.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;

namespace LanneVio.Ai;

public sealed class OllamaGenerateRequest
{
    public required string Endpoint { get; init; }

    public required string Model { get; init; }

    public required string Prompt { get; init; }

    /// <summary>
    /// Passed through unchanged as the stream field; the reply body is parsed as a single JSON
    /// document whatever its value.
    /// </summary>
    public bool Stream { get; init; }
}

public static class OllamaGenerateClient
{
    public const string DefaultEndpoint = "http://localhost:11434/api/generate";

    public static async Task<OllamaGenerateResult> SendAsync(
        HttpClient httpClient,
        OllamaGenerateRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(request);

        // Blank endpoints are rejected before any request is built, and the exception names the
        // request parameter.
        if (string.IsNullOrWhiteSpace(request.Endpoint))
        {
            throw new ArgumentException("Endpoint cannot be empty.", nameof(request));
        }

        var jsonBody = new JsonObject
        {
            ["model"] = request.Model,
            ["prompt"] = request.Prompt,
            ["stream"] = request.Stream
        };

        using var httpContent = new StringContent(
            jsonBody.ToJsonString(),
            Encoding.UTF8,
            "application/json");
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, request.Endpoint)
        {
            Content = httpContent
        };

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        // Failure results carry only the status code; the response body is discarded.
        if (!response.IsSuccessStatusCode)
        {
            return new OllamaGenerateResult(
                Success: false,
                StatusCode: (int)response.StatusCode,
                OutputText: null);
        }

        var jsonResponse = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var root = JsonNode.Parse(jsonResponse);
        // A missing response property gives a null OutputText while Success remains true, and a
        // body that is not valid JSON makes Parse throw to the caller.
        var outputText = root?["response"]?.GetValue<string>();

        return new OllamaGenerateResult(
            Success: true,
            StatusCode: (int)response.StatusCode,
            OutputText: outputText);
    }
}
