/*
 * Turns raw CV text into a JSON Resume subset by sending it to one AI provider picked from user
 * settings. TryConvertToJsonResumeAsync reads the settings on each call and resolves provider
 * name, model and endpoint, filling in defaults. It checks those values and the stored API key,
 * builds the prompts once, then sends them through one provider-specific client over a shared
 * HttpClient. OpenAI and Azure OpenAI go through CallChatCompletionAsync with a strict JSON schema
 * response format. Anthropic, Gemini and Ollama get plain prompts, and the last two get them
 * merged into one text. Configuration gaps and non-success HTTP statuses come back as a failed
 * AiRewriteResult with a type tag, not as an exception.
 */
using LanneVio.Abstractions;
using LanneVio.Ai;
using LanneVio.helpers;
using LanneVio.MyApplication;

using System.Net.Http;
using System.Text.Json.Nodes;

namespace LanneVio
{
    /// <summary>
    /// AI assistant that produces a JSON Resume document (subset) from raw CV text.
    /// Only one provider runs per call based on user-configured settings.
    /// </summary>
    internal sealed class JsonResumeAiAssistant : IAiJsonResumeAssistant
    {
        /// <summary>
        /// Settings are read from this config on every call, not copied here, so a change to them
        /// takes effect on the next conversion.
        /// </summary>
        private readonly AppConfig _config;
        private readonly AiApiKeyStore _apiKeyStore;
        private readonly IJsonResumePromptBuilder _promptBuilder;
        private readonly AiProviderFactory _providerFactory;
        /// <summary>
        /// One static client is shared by every instance and every provider, so this 60-second
        /// timeout applies to all outgoing requests alike.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        public JsonResumeAiAssistant(
            AppConfig config,
            IAppLogger logger,
            IJsonResumePromptBuilder promptBuilder,
            AiProviderFactory providerFactory)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The key store is built here rather than injected, and a null logger throws before
            // any store exists.
            _apiKeyStore = new AiApiKeyStore(logger ?? throw new ArgumentNullException(nameof(logger)));
            _promptBuilder = promptBuilder ?? throw new ArgumentNullException(nameof(promptBuilder));
            _providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure ends the call: disabled,
        /// missing-model, unsupported-provider, missing-api-key, then missing-endpoint for Azure
        /// only. A request that gets a response yields success or an "http-" tag built from its
        /// status code.
        /// </summary>
        public async Task<AiRewriteResult> TryConvertToJsonResumeAsync(
            string normalizedCvText,
            CancellationToken cancellationToken = default)
        {
            var settings = _config.Settings;
            // A null Settings object and an AiEnabled of false or null both count as disabled, so
            // nothing else is resolved or loaded.
            if (settings?.AiEnabled != true)
            {
                return new AiRewriteResult(false, type: "disabled");
            }

            // A blank provider falls back to OpenAI, and a set one is trimmed, so "  Gemini "
            // becomes "Gemini" before resolution.
            var provider = string.IsNullOrWhiteSpace(settings.AiProvider)
                ? "OpenAI"
                : settings.AiProvider.Trim();
            // The default model is looked up with the already resolved provider name. If that
            // lookup also yields a blank value, the check below reports missing-model.
            var model = string.IsNullOrWhiteSpace(settings.AiModel)
                ? AiProviders.GetDefaultModel(provider)
                : settings.AiModel.Trim();
            // The endpoint is kept untrimmed here; each branch trims it when a value is present,
            // except Azure, which passes it on as is.
            var endpoint = settings.AiEndpoint;

            if (string.IsNullOrWhiteSpace(model))
            {
                return new AiRewriteResult(false, type: "missing-model");
            }

            var providerImpl = _providerFactory.Resolve(provider);
            if (providerImpl is null)
            {
                return new AiRewriteResult(false, type: "unsupported-provider");
            }

            var apiKey = _apiKeyStore.Load();
            // Only a provider that answers to "Ollama" may run without a key. Every other path
            // below relies on the key being non-blank when it uses apiKey!.
            var isOllama = providerImpl.CanHandle("Ollama");
            if (string.IsNullOrWhiteSpace(apiKey) && !isOllama)
            {
                return new AiRewriteResult(false, type: "missing-api-key");
            }

            var systemInstruction = _promptBuilder.BuildSystemInstruction(provider);
            var userPrompt = _promptBuilder.BuildUserPrompt(new JsonResumePromptInput(normalizedCvText));
            // The schema-based response format is built for every call but only the two
            // chat-completion paths send it.
            var responseFormatForOpenAi = BuildJsonResumeResponseFormat();

            // Azure OpenAI: OpenAI-compatible chat body but with deployment in URL + api-key header.
            if (providerImpl.CanHandle("AzureOpenAI"))
            {
                // Azure has no default endpoint, unlike the other providers, so a blank one fails
                // here.
                if (string.IsNullOrWhiteSpace(endpoint))
                {
                    return new AiRewriteResult(false, type: "missing-endpoint");
                }
                var azureUrl = OpenAiCompatibleChatClient.BuildAzureChatCompletionsEndpoint(endpoint!, model!, "2024-10-21");
                // The deployment goes into the URL built from endpoint and model, so model is
                // passed as null with includeModel false. That null then appears as modelUsed in
                // the result.
                return await CallChatCompletionAsync(provider, null, azureUrl,
                    apiKey!, systemInstruction, userPrompt, responseFormatForOpenAi, "api-key", false,
                    cancellationToken).ConfigureAwait(false);
            }

            if (providerImpl.CanHandle("OpenAI"))
            {
                // With no endpoint set, the public OpenAI chat completions URL is used; a
                // configured endpoint replaces it after trimming.
                var endpointUrl = string.IsNullOrWhiteSpace(endpoint)
                    ? "https://api.openai.com/v1/chat/completions"
                    : endpoint!.Trim();
                // The model travels in the request body here (includeModel true), and a null
                // header name leaves the choice of auth header to the chat client.
                return await CallChatCompletionAsync(provider, model!, endpointUrl, apiKey!,
                    systemInstruction, userPrompt, responseFormatForOpenAi, null, true,
                    cancellationToken).ConfigureAwait(false);
            }

            if (providerImpl.CanHandle("Anthropic"))
            {
                var url = string.IsNullOrWhiteSpace(endpoint)
                    ? "https://api.anthropic.com/v1/messages"
                    : endpoint!.Trim();
                // Anthropic receives the system instruction and user prompt as separate fields,
                // with temperature 0.
                var anthropicResult = await AnthropicMessagesClient.SendAsync(
                    _http,
                    new AnthropicMessagesRequest
                    {
                        Endpoint = url,
                        ApiKey = apiKey!,
                        Model = model!,
                        SystemInstruction = systemInstruction,
                        UserPrompt = userPrompt,
                        Temperature = 0
                    },
                    cancellationToken).ConfigureAwait(false);

                // Only content, provider and model are carried over for Anthropic; no token counts
                // or raw body are copied in either outcome.
                return anthropicResult.IsSuccessStatusCode
                    ? new AiRewriteResult(true, anthropicResult.Content, providerName: provider, modelUsed: model)
                    : new AiRewriteResult(false, type: $"http-{anthropicResult.StatusCode}", providerName: provider, modelUsed: model);
            }

            if (providerImpl.CanHandle("Gemini"))
            {
                var baseUrl = string.IsNullOrWhiteSpace(endpoint)
                    ? "https://generativelanguage.googleapis.com/v1beta/models"
                    : endpoint!.Trim();
                // Gemini receives one merged prompt from BuildSinglePrompt rather than a separate
                // system instruction.
                var geminiResult = await GeminiGenerateContentClient.SendAsync(
                    _http,
                    new GeminiGenerateContentRequest
                    {
                        BaseEndpoint = baseUrl,
                        ApiKey = apiKey!,
                        Model = model!,
                        Prompt = BuildSinglePrompt(systemInstruction, userPrompt),
                        Temperature = 0
                    },
                    cancellationToken).ConfigureAwait(false);

                // Finish reason, token counts and raw body are copied in both the success and the
                // failure result.
                return geminiResult.IsSuccessStatusCode
                    ? new AiRewriteResult(true, geminiResult.Content,
                        finishReason: geminiResult.FinishReason,
                        promptTokens: geminiResult.PromptTokens,
                        completionTokens: geminiResult.CompletionTokens,
                        totalTokens: geminiResult.TotalTokens,
                        rawResponseBody: geminiResult.RawResponseBody,
                        providerName: provider, modelUsed: model)
                    : new AiRewriteResult(false, type: $"http-{geminiResult.StatusCode}",
                        finishReason: geminiResult.FinishReason,
                        promptTokens: geminiResult.PromptTokens,
                        completionTokens: geminiResult.CompletionTokens,
                        totalTokens: geminiResult.TotalTokens,
                        rawResponseBody: geminiResult.RawResponseBody,
                        providerName: provider, modelUsed: model);
            }

            if (providerImpl.CanHandle("Ollama"))
            {
                var url = string.IsNullOrWhiteSpace(endpoint)
                    ? "http://localhost:11434/api/generate"
                    : endpoint!.Trim();
                // No API key is sent to Ollama, and Stream is false so a single response is
                // returned. The default endpoint is a local address.
                var ollamaResult = await OllamaGenerateClient.SendAsync(
                    _http,
                    new OllamaGenerateRequest
                    {
                        Endpoint = url,
                        Model = model!,
                        Prompt = BuildSinglePrompt(systemInstruction, userPrompt),
                        Stream = false
                    },
                    cancellationToken).ConfigureAwait(false);

                // Ollama's text is read from ResponseText rather than Content.
                return ollamaResult.IsSuccessStatusCode
                    ? new AiRewriteResult(true, ollamaResult.ResponseText, providerName: provider, modelUsed: model)
                    : new AiRewriteResult(false, type: $"http-{ollamaResult.StatusCode}", providerName: provider, modelUsed: model);
            }

            // Reached when the factory resolves a provider that answers to none of the five names
            // above.
            return new AiRewriteResult(false, type: "unsupported-provider");
        }

        /// <summary>
        /// For system "A" and user "B" this returns "System instruction:\nA\n\nUser prompt:\nB",
        /// labelling both parts inside one text.
        /// </summary>
        private static string BuildSinglePrompt(string systemInstruction, string userPrompt)
            => $"System instruction:\n{systemInstruction}\n\nUser prompt:\n{userPrompt}";

        /// <summary>
        /// Shared by the Azure and OpenAI branches, it maps the chat client's result into
        /// AiRewriteResult. Provider and model are always echoed back, even on failure.
        /// </summary>
        private static async Task<AiRewriteResult> CallChatCompletionAsync(
            string providerName,
            string? model,
            string endpoint,
            string apiKey,
            string systemInstruction,
            string userPrompt,
            JsonNode responseFormat,
            string? apiKeyHeaderName,
            bool includeModel,
            CancellationToken ct)
        {
            // The ! on model does not change the value, so the Azure path passes null here, paired
            // with IncludeModel false.
            var result = await OpenAiCompatibleChatClient.SendAsync(
                _http,
                new OpenAiCompatibleChatRequest
                {
                    Endpoint = endpoint,
                    ApiKey = apiKey,
                    ApiKeyHeaderName = apiKeyHeaderName,
                    Model = model!,
                    IncludeModel = includeModel,
                    SystemInstruction = systemInstruction,
                    UserPrompt = userPrompt,
                    Temperature = 0,
                    ResponseFormat = responseFormat
                },
                ct).ConfigureAwait(false);

            // On failure the tag is "http-" plus the status code, and token counts and raw body
            // are still kept.
            if (!result.IsSuccessStatusCode)
            {
                return new AiRewriteResult(false, type: $"http-{result.StatusCode}",
                    finishReason: result.FinishReason, promptTokens: result.PromptTokens,
                    completionTokens: result.CompletionTokens, totalTokens: result.TotalTokens,
                    rawResponseBody: result.RawResponseBody, providerName: providerName, modelUsed: model);
            }

            return new AiRewriteResult(
                true,
                result.Content,
                finishReason: result.FinishReason,
                promptTokens: result.PromptTokens,
                completionTokens: result.CompletionTokens,
                totalTokens: result.TotalTokens,
                rawResponseBody: result.RawResponseBody,
                providerName: providerName,
                modelUsed: model);
        }

        /// <summary>
        /// OpenAI structured-output format that pins the response to a JSON Resume subset:
        /// strict mode (no extra properties), only the top-level sections
        /// basics, work, skills and languages. Other keys (education, volunteer,
        /// projects, ...) are omitted from the schema.
        /// </summary>
        private static JsonObject BuildJsonResumeResponseFormat()
        {
            // Only basics is required at the top level, and basics needs a non-empty name. Each
            // work item needs a name, and a work endDate may be null. A new object is parsed on
            // each call, so no node is shared between requests. The ! asserts that parsing this
            // object literal gives a non-null node.
            return new JsonObject
            {
                ["type"] = "json_schema",
                ["json_schema"] = new JsonObject
                {
                    ["name"] = "json_resume",
                    ["strict"] = true,
                    ["schema"] = JsonNode.Parse(@"
{
  ""$schema"": ""https://json-schema.org/draft/2020-12/schema"",
  ""title"": ""JSON Resume subset"",
  ""type"": ""object"",
  ""required"": [""basics""],
  ""additionalProperties"": false,
  ""properties"": {
    ""basics"": {
      ""type"": ""object"",
      ""required"": [""name""],
      ""additionalProperties"": false,
      ""properties"": {
        ""name"": { ""type"": ""string"", ""minLength"": 1 },
        ""label"": { ""type"": ""string"" },
        ""email"": { ""type"": ""string"" },
        ""phone"": { ""type"": ""string"" },
        ""summary"": { ""type"": ""string"" },
        ""location"": {
          ""type"": ""object"",
          ""additionalProperties"": false,
          ""properties"": {
            ""city"": { ""type"": ""string"" },
            ""countryCode"": { ""type"": ""string"" }
          }
        },
        ""profiles"": {
          ""type"": ""array"",
          ""items"": {
            ""type"": ""object"",
            ""additionalProperties"": false,
            ""properties"": {
              ""network"": { ""type"": ""string"" },
              ""username"": { ""type"": ""string"" },
              ""url"": { ""type"": ""string"" }
            }
          }
        }
      }
    },
    ""work"": {
      ""type"": ""array"",
      ""items"": {
        ""type"": ""object"",
        ""required"": [""name""],
        ""additionalProperties"": false,
        ""properties"": {
          ""name"": { ""type"": ""string"" },
          ""position"": { ""type"": ""string"" },
          ""startDate"": { ""type"": ""string"" },
          ""endDate"": { ""type"": [""string"", ""null""] },
          ""summary"": { ""type"": ""string"" },
          ""highlights"": {
            ""type"": ""array"",
            ""items"": { ""type"": ""string"" }
          }
        }
      }
    },
    ""skills"": {
      ""type"": ""array"",
      ""items"": {
        ""type"": ""object"",
        ""additionalProperties"": false,
        ""properties"": {
          ""name"": { ""type"": ""string"" },
          ""keywords"": { ""type"": ""array"", ""items"": { ""type"": ""string"" } }
        }
      }
    },
    ""languages"": {
      ""type"": ""array"",
      ""items"": {
        ""type"": ""object"",
        ""additionalProperties"": false,
        ""properties"": {
          ""language"": { ""type"": ""string"" },
          ""fluency"": { ""type"": ""string"" },
          ""native"": { ""type"": ""boolean"" },
          ""keywords"": { ""type"": ""array"", ""items"": { ""type"": ""string"" } }
        }
      }
    }
  }
}")!
                }
            };
        }

    }
}
