using LanneVio.Abstractions;

namespace LanneVio;

/// <summary>
/// One AI service behind the rewrite assistant; the factory picks the provider whose CanHandle
/// accepts the configured provider name.
/// </summary>
internal interface IAiProvider
{
    bool CanHandle(string providerName);

    Task<AiRewriteResult> GenerateRewriteInsightAsync(
        string endpoint,
        string model,
        string apiKey,
        string jdText,
        string resumeJson,
        string tone,
        CancellationToken cancellationToken = default);
}
