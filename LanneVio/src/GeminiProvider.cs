/*
 * Sends one resume-matching request to Google Gemini through GeminiGenerateContentClient and turns
 * every outcome into an AiRewriteResult. A blank endpoint or model is not an error here, unlike
 * the Azure provider. The client's default base address and AiProviders' default model for
 * "Gemini" are used instead. The system instruction and user prompt from IAiPromptService are
 * joined into one labelled prompt. The HTTP-failure, success and exception outcomes go through the
 * same AiProviderExecution factories as the Azure provider.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LanneVio.Abstractions;
using LanneVio.Ai;

namespace LanneVio
{
    /// <summary>
    /// Google Gemini generateContent provider, selected when the provider name is "Gemini" in any
    /// letter case. The endpoint is the models base address; the API takes one prompt, so the
    /// system instruction is merged into it.
    /// </summary>
    internal sealed class GeminiProvider : IAiProvider
    {
        private readonly HttpClient _httpClient;
        private readonly IAppLogger _logger;
        private readonly IAiPromptService _aiPromptService;

        public GeminiProvider(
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
                "Gemini",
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
                // Both values are trimmed, so " m " and "m" give the same request. The resolution
                // sits inside the try, so a failure while resolving the defaults also becomes a
                // logged failure result.
                string resolvedEndpoint = string.IsNullOrWhiteSpace(endpoint)
                    ? GeminiGenerateContentClient.DefaultBaseEndpoint
                    : endpoint.Trim();

                string resolvedModel = string.IsNullOrWhiteSpace(model)
                    ? AiProviders.GetDefaultModel("Gemini")
                    : model.Trim();

                string systemInstruction = _aiPromptService.GetSystemInstruction("Gemini", tone);
                string prompt = _aiPromptService.BuildMatchingPrompt(jdText, resumeJson, tone);

                // With system instruction "Be brief" and prompt "P", the text sent is "System
                // instruction:\nBe brief\n\nUser prompt:\nP". No response format is set here; the
                // temperature and token-cap inputs match the Azure provider's.
                GeminiGenerateContentResult result = await GeminiGenerateContentClient.SendAsync(
                    _httpClient,
                    new GeminiGenerateContentRequest
                    {
                        BaseEndpoint = resolvedEndpoint,
                        ApiKey = apiKey,
                        Model = resolvedModel,
                        Prompt = $"System instruction:\n{systemInstruction}\n\nUser prompt:\n{prompt}",
                        Temperature = 0.2,
                        MaxOutputTokens = AiProviderExecution.ResolveMaxTokens(tone, 450, 1600, 1200)
                    },
                    cancellationToken).ConfigureAwait(false);

                if (!result.IsSuccessStatusCode) return AiProviderExecution.CreateHttpFailureResult("Gemini", result.StatusCode, _logger);
                return AiProviderExecution.CreateSuccessOrEmptyResponseResult(result.Content, result.FinishReason, result.PromptTokens, result.CompletionTokens, result.TotalTokens, result.RawResponseBody);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Once the caller has cancelled, the exception propagates instead of becoming a
                // result. Everything else is logged and returned as a failure result.
                return AiProviderExecution.CreateExceptionResult("Gemini", exception, _logger);
            }
        }
    }
}
