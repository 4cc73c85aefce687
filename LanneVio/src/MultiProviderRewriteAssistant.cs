/*
 * Routes a rewrite request for a job description and resume to the AI provider named in settings,
 * after a series of checks. Each check returns a failure result with a short code instead of
 * throwing: AI turned off, no provider resolved, or no API key for any provider other than Ollama.
 * The provider name and model are trimmed from settings, and blank values fall back to "OpenAI"
 * and that provider's default model. The endpoint is passed on unchanged, or empty when unset. Any
 * result a provider returns, success or failure, is stamped with the provider and model used.
 */
using LanneVio.Abstractions;
using LanneVio.MyApplication;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanneVio
{
    internal sealed class MultiProviderRewriteAssistant : IAiRewriteAssistant
    {
        private readonly AppConfig _config;
        private readonly IAppLogger _logger;
        /// <summary>
        /// Created in the constructor from the logger rather than injected, so each instance reads
        /// keys through its own store.
        /// </summary>
        private readonly AiApiKeyStore _apiKeyStore;
        private readonly AiProviderFactory _providerFactory;

        public MultiProviderRewriteAssistant(
            AppConfig config,
            IAppLogger logger,
            AiProviderFactory providerFactory)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _apiKeyStore = new AiApiKeyStore(logger: logger);
            _providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
        }

        public async Task<AiRewriteResult> GenerateRewriteInsightAsync(
            string jdText,
            string resumeJson,
            string tone,
            CancellationToken cancellationToken = default)
        {
            AppSettings settings = _config.Settings;

            // The `?.` with `!= true` treats null settings and a false flag alike, so settings is
            // known to be non-null below.
            if (settings?.AiEnabled != true)
            {
                return new AiRewriteResult(
                    success: false,
                    responseText: null,
                    errorMessage: "disabled");
            }

            // For example, "  Ollama " becomes "Ollama" and null or whitespace becomes "OpenAI".
            // The trimmed name drives both resolution and the Ollama key exemption, so stray
            // spaces affect neither.
            string providerName = string.IsNullOrWhiteSpace(settings.AiProvider)
                ? "OpenAI"
                : settings.AiProvider.Trim();

            IAiProvider provider = _providerFactory.Resolve(providerName);

            if (provider == null)
            {
                return new AiRewriteResult(
                    success: false,
                    responseText: null,
                    errorMessage: "unsupported-provider");
            }

            // The key is loaded before the exemption check, so it is also loaded for Ollama, where
            // a null key is later sent as an empty string.
            string apiKey = _apiKeyStore.Load();

            // Only Ollama, matched ignoring case, may run without a key. For example, "ollama"
            // with no key continues, while "OpenAI" with no key returns missing-api-key.
            bool requiresApiKey = !string.Equals(
                providerName,
                "Ollama",
                StringComparison.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(apiKey) && requiresApiKey)
            {
                return new AiRewriteResult(
                    success: false,
                    responseText: null,
                    errorMessage: "missing-api-key");
            }

            // The fallback model is looked up by provider name here, and the providers also apply
            // their own default when handed a blank model.
            string model = string.IsNullOrWhiteSpace(settings.AiModel)
                ? AiProviders.GetDefaultModel(providerName)
                : settings.AiModel.Trim();

            // A null endpoint is sent as empty so that each provider below substitutes its own
            // default URL.
            string endpoint = settings.AiEndpoint ?? string.Empty;

            try
            {
                AiRewriteResult result = await provider.GenerateRewriteInsightAsync(
                    endpoint,
                    model,
                    apiKey ?? string.Empty,
                    jdText,
                    resumeJson,
                    tone,
                    cancellationToken).ConfigureAwait(false);

                // Stamp provider + model on the result so rewrites can be compared per provider.
                return result with
                {
                    ProviderName = providerName,
                    Model = model
                };
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Second safety net for providers that throw instead of returning a failure
                // result. The exception message becomes the error text; the caller's
                // cancellation reaches the caller.
                _logger.LogWarning("AI-kall kastet exception: {Msg}", ex.Message);
                // Here errorMessage is the raw exception text rather than one of the fixed codes
                // above, and no provider or model is stamped on the result.
                return new AiRewriteResult(
                    success: false,
                    responseText: null,
                    errorMessage: ex.Message);
            }
        }
    }
}
