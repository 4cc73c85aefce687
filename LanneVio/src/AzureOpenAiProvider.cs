/*
 * Sends one resume-matching request to an Azure OpenAI deployment through the shared
 * OpenAI-compatible chat client and turns every outcome into an AiRewriteResult.
 * GenerateRewriteInsightAsync first turns a blank endpoint or model into an error result without
 * any network call. Otherwise it gets the system instruction and user prompt from
 * IAiPromptService, builds the deployment URL and sends the request. A non-success status, a
 * response and an exception each go through their own AiProviderExecution factory, which also does
 * any logging.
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
    /// Azure OpenAI chat-completions provider, selected when the provider name is "AzureOpenAI" in
    /// any letter case. The endpoint is the resource base and the model is the deployment name.
    /// </summary>
    internal sealed class AzureOpenAiProvider : IAiProvider
    {
        private readonly HttpClient _httpClient;
        private readonly IAppLogger _logger;
        private readonly IAiPromptService _aiPromptService;

        public AzureOpenAiProvider(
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
                "AzureOpenAI",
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
            // Azure has no hosted default address or model, so both must be configured.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                // The check runs before the try, so it sends no request and writes no log entry,
                // and the error text is a fixed code rather than localized text.
                return new AiRewriteResult(success: false, errorMessage: "missing-endpoint");
            }

            if (string.IsNullOrWhiteSpace(model))
            {
                return new AiRewriteResult(success: false, errorMessage: "missing-model");
            }

            try
            {
                // The deployment name goes only into the URL builder and IncludeModel is false.
                // The key is sent under Azure's API-key header name, and tone picks both the token
                // cap and the JSON response format.
                OpenAiCompatibleChatResult result = await OpenAiCompatibleChatClient.SendAsync(
                    _httpClient,
                    new OpenAiCompatibleChatRequest
                    {
                        Endpoint = OpenAiCompatibleChatClient.BuildAzureChatCompletionsEndpoint(endpoint, model, "2024-10-21"),
                        ApiKey = apiKey,
                        ApiKeyHeaderName = OpenAiCompatibleChatClient.AzureApiKeyHeaderName,
                        IncludeModel = false,
                        SystemInstruction = _aiPromptService.GetSystemInstruction(
                            "AzureOpenAI",
                            tone),
                        UserPrompt = _aiPromptService.BuildMatchingPrompt(jdText, resumeJson, tone),
                        Temperature = 0.2,
                        MaxTokens = AiProviderExecution.ResolveMaxTokens(tone, 450, 1600, 1200),
                        ResponseFormat = AiProviderExecution.CreateJsonObjectResponseFormat(tone)
                    },
                    cancellationToken).ConfigureAwait(false);

                if (!result.IsSuccessStatusCode) return AiProviderExecution.CreateHttpFailureResult("AzureOpenAI", result.StatusCode, _logger);
                return AiProviderExecution.CreateSuccessOrEmptyResponseResult(result.Content, result.FinishReason, result.PromptTokens, result.CompletionTokens, result.TotalTokens, result.RawResponseBody);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter lets exceptions through once the caller has cancelled, so
                // cancellation surfaces as an exception. Any other exception becomes a logged
                // failure result.
                return AiProviderExecution.CreateExceptionResult("AzureOpenAI", exception, _logger);
            }
        }
    }
}
