using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LanneVio.Abstractions;
using LanneVio.Ai;

namespace LanneVio
{
    /// <summary>
    /// Anthropic Messages provider, selected when the provider name is "Anthropic" in any letter
    /// case.
    /// </summary>
    internal sealed class AnthropicProvider : IAiProvider
    {
        private readonly HttpClient _httpClient;
        private readonly IAppLogger _logger;
        private readonly IAiPromptService _aiPromptService;

        public AnthropicProvider(
            HttpClient httpClient,
            IAppLogger logger,
            IAiPromptService aiPromptService)
        {
            _httpClient = httpClient;
            _logger = logger;
            _aiPromptService = aiPromptService;
        }

        public bool CanHandle(string providerName)
        {
            return string.Equals(
                providerName,
                "Anthropic",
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
                // A blank endpoint or model falls back to the hosted defaults.
                string resolvedEndpoint = string.IsNullOrWhiteSpace(endpoint)
                    ? AnthropicMessagesClient.DefaultEndpoint
                    : endpoint.Trim();

                string resolvedModel = string.IsNullOrWhiteSpace(model)
                    ? AiProviders.GetDefaultModel("Anthropic")
                    : model.Trim();

                AnthropicMessagesResult result = await AnthropicMessagesClient.SendAsync(
                    _httpClient,
                    new AnthropicMessagesRequest
                    {
                        Endpoint = resolvedEndpoint,
                        ApiKey = apiKey,
                        Model = resolvedModel,
                        SystemInstruction = _aiPromptService.GetSystemInstruction(
                            "Anthropic",
                            tone),
                        UserPrompt = _aiPromptService.BuildMatchingPrompt(jdText, resumeJson, tone),
                        Temperature = 0.2,
                        MaxTokens = AiProviderExecution.ResolveMaxTokens(tone, 450, 1600, 1200)
                    },
                    cancellationToken).ConfigureAwait(false);

                if (!result.IsSuccessStatusCode) return AiProviderExecution.CreateHttpFailureResult("Anthropic", result.StatusCode, _logger);
                return AiProviderExecution.CreateSuccessOrEmptyResponseResult(result.Content);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                return AiProviderExecution.CreateExceptionResult("Anthropic", exception, _logger);
            }
        }
    }
}
