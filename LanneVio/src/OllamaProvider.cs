/*
 * Sends the matching prompt to an Ollama generate endpoint as one non-streamed request and turns
 * the HTTP outcome into an AiRewriteResult. A blank endpoint or model falls back to a local URL
 * and llama3.1. The prompt comes from the prompt service, and the request goes through
 * OllamaGenerateClient. AiProviderExecution builds the success, HTTP failure and exception
 * results, so any error other than the caller's cancellation comes back as a result.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LanneVio.Abstractions;
using LanneVio.Ai;

namespace LanneVio
{
    internal sealed class OllamaProvider : IAiProvider
    {
        private readonly HttpClient _httpClient;
        private readonly IAppLogger _logger;
        private readonly IAiPromptService _aiPromptService;

        /// <summary>
        /// Used only when the caller passes a null or whitespace endpoint; it points at a server on
        /// the local machine.
        /// </summary>
        private const string _defaultEndpoint = "http://localhost:11434/api/generate";
        private const string _defaultModel = "llama3.1";

        public OllamaProvider(
            HttpClient httpClient,
            IAppLogger logger,
            IAiPromptService aiPromptService)
        {
            _httpClient = httpClient;
            _logger = logger;
            _aiPromptService = aiPromptService;
        }

        /// <summary>
        /// The match ignores case, so "ollama" and "OLLAMA" are both accepted, and a null name
        /// gives false.
        /// </summary>
        public bool CanHandle(string providerName)
        {
            return string.Equals(
                providerName,
                "Ollama",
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
                // Endpoint and model are resolved inside the try, so any failure from here on is
                // reported through the catch below.
                string resolvedEndpoint = string.IsNullOrWhiteSpace(endpoint)
                    ? _defaultEndpoint
                    : endpoint.Trim();

                string resolvedModel = string.IsNullOrWhiteSpace(model)
                    ? _defaultModel
                    : model.Trim();

                string prompt = _aiPromptService.BuildMatchingPrompt(
                    jdText,
                    resumeJson,
                    tone);

                // Stream = false asks for one whole reply instead of chunks, so a single
                // ResponseText can be read from the result.
                OllamaGenerateResult result = await OllamaGenerateClient.SendAsync(
                    _httpClient,
                    new OllamaGenerateRequest
                    {
                        Endpoint = resolvedEndpoint,
                        Model = resolvedModel,
                        Prompt = prompt,
                        Stream = false
                    },
                    cancellationToken).ConfigureAwait(false);

                // Only the provider name and status code go into the failure result; no response
                // body is passed on.
                if (!result.IsSuccessStatusCode) return AiProviderExecution.CreateHttpFailureResult("Ollama", result.StatusCode, _logger);
                // Only the response text is passed, so Ollama results carry no finish reason,
                // token counts or raw body, unlike OpenAI results.
                return AiProviderExecution.CreateSuccessOrEmptyResponseResult(result.ResponseText);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Every exception but the caller's cancellation is turned into a failure result, so
                // callers get a result instead of an exception.
                return AiProviderExecution.CreateExceptionResult("Ollama", exception, _logger);
            }
        }
    }
}
