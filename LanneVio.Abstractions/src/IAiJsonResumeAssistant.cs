/*
 * Declares a contract for converting normalized CV text into JSON Resume output, alongside an
 * optional prompt-input record.
 */
namespace LanneVio.Abstractions;

/// <summary>Optional prompt context.</summary>
public sealed record JsonResumePromptInput(string NormalizedCvText, string? SchemaOverride = null);

public interface IAiJsonResumeAssistant
{
    /// <summary>
    /// Implementations receive only the text and a cancellation token.
    /// </summary>
    Task<AiRewriteResult> TryConvertToJsonResumeAsync(string normalizedCvText, CancellationToken cancellationToken = default);
}
