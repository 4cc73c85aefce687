namespace LanneVio.Abstractions;

/// <summary>
/// Provider-agnostic AI summary generation assistant for resume rewriting guidance.
/// </summary>
/// <remarks>
/// Orchestrates AI-powered summary generation from job description and resume JSON.
/// Does not perform deterministic resume mutation—text insights are advisory for user editing.
/// </remarks>
public interface IAiRewriteAssistant
{
    /// <summary>
    /// Generates an AI summary insight for the provided job description and resume context.
    /// </summary>
    /// <param name="jdText">The job description text to match against.</param>
    /// <param name="resumeJson">The resume JSON snapshot for context.</param>
    /// <param name="tone">The prompt tone identifier for context-specific AI guidance.</param>
    /// <param name="cancellationToken">Cancellation token to abort a long-running request.</param>
    /// <returns>
    /// Task returning an aggregated AI result including text content, token count, cost, timestamp, and error reporting.
    /// Returns <see cref="AiRewriteResult.IsError"/> = true when AI is disabled, prerequisites are missing, or the provider fails.
    /// </returns>
    System.Threading.Tasks.Task<AiRewriteResult> GenerateRewriteInsightAsync(string jdText, string resumeJson, string tone, System.Threading.CancellationToken cancellationToken = default);
}
