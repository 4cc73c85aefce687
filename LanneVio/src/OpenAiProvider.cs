/*
 * Sends a chat-completion request to an OpenAI-compatible endpoint and maps the reply onto an
 * AiRewriteResult. A blank endpoint or model falls back to the public chat completions URL and
 * gpt-4.1-mini, and the caller's key goes on the request. The prompt service supplies both the
 * system instruction and the user prompt. Tone also selects max tokens and the response format
 * through AiProviderExecution. The result keeps content, finish reason, token usage and the raw
 * body, while HTTP failures and any exception other than the caller's cancellation become failure
 * results.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LanneVio.Abstractions;
using LanneVio.Ai;

namespace LanneVio
{
    internal sealed class OpenAiProvider : IAiProvider
    {
        private readonly HttpClient _httpClient;
        private readonly IAppLogger _logger;
        private readonly IAiPromptService _aiPromptService;

        private const string _defaultEndpoint = "https://api.openai.com/v1/chat/completions";
        private const string _defaultModel = "gpt-4.1-mini";

        public OpenAiProvider(
            HttpClient httpClient,
            IAppLogger logger,
            IAiPromptService aiPromptService)
        {
            _httpClient = httpClient;
            _logger = logger;
            _aiPromptService = aiPromptService;
        }

        /// <summary>
        /// Case-insensitive match on "OpenAI", which is also the name the assistant falls back to
        /// when no provider is configured.
        /// </summary>
        public bool CanHandle(string providerName)
        {
            return string.Equals(
                providerName,
                "OpenAI",
                StringComparison.OrdinalIgnoreCase);
        }

        public async Task<AiRewriteResult> GenerateRewriteInsightAsync(
            string endpoint,
            string model,
            string apiKey,
            string jdText,
            string resumeJson,
            string tone,
            CancellationToken cancellationToken = default)
        {
            try
            {
                string resolvedEndpoint = string.IsNullOrWhiteSpace(endpoint)
                    ? _defaultEndpoint
                    : endpoint.Trim();

                // As with the endpoint, a blank model gets the default, and a given model is
                // trimmed, so " gpt-4.1-mini " is sent as "gpt-4.1-mini".
                string resolvedModel = string.IsNullOrWhiteSpace(model)
                    ? _defaultModel
                    : model.Trim();

                // This is the same matching prompt Ollama receives; only this provider also sends
                // a separate system instruction, keyed here by "OpenAI" and tone.
                string prompt = _aiPromptService.BuildMatchingPrompt(
                    jdText,
                    resumeJson,
                    tone);

                // Temperature 0.2 keeps replies close to deterministic. The token limit comes from
                // ResolveMaxTokens, which is given tone and the three candidates 450, 1600 and
                // 1200. The response format is built from tone as well.
                OpenAiCompatibleChatResult result = await OpenAiCompatibleChatClient.SendAsync(
                    _httpClient,
                    new OpenAiCompatibleChatRequest
                    {
                        Endpoint = resolvedEndpoint,
                        ApiKey = apiKey,
                        Model = resolvedModel,
                        SystemInstruction = _aiPromptService.GetSystemInstruction(
                            "OpenAI",
                            tone),
                        UserPrompt = prompt,
                        Temperature = 0.2,
                        MaxTokens = AiProviderExecution.ResolveMaxTokens(tone, 450, 1600, 1200),
                        ResponseFormat = AiProviderExecution.CreateJsonObjectResponseFormat(tone)
                    },
                    cancellationToken).ConfigureAwait(false);

                // Only the provider name and status code go into the failure result; no response
                // body is passed on.
                if (!result.IsSuccessStatusCode) return AiProviderExecution.CreateHttpFailureResult("OpenAI", result.StatusCode, _logger);
                // Finish reason, token counts and raw body are passed along with the content, so a
                // caller can tell a reply cut off at the token limit from a complete one and
                // compare usage across rewrites.
                return AiProviderExecution.CreateSuccessOrEmptyResponseResult(result.Content, result.FinishReason, result.PromptTokens, result.CompletionTokens, result.TotalTokens, result.RawResponseBody);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Every exception but the caller's cancellation is turned into a failure result, so
                // callers get a result instead of an exception.
                return AiProviderExecution.CreateExceptionResult("OpenAI", exception, _logger);
            }
        }
    }
}
