namespace LanneVio.Abstractions;

/// <summary>
/// AI-specific prompt builder interface for constructing system instructions and user prompts
/// with context-specific guidance (matching, customization, analysis tones).
/// </summary>
/// <typeparam name="TInput">The input type for user prompt building</typeparam>
public interface IAiPromptBuilder<in TInput>
{
    /// <summary>Build system instruction for the given AI context</summary>
    string BuildSystemInstruction(string providerName = null);
    /// <summary>
    /// Builds the per-request prompt from the input; kept separate from the system instruction so
    /// the two can be sent as different messages.
    /// </summary>
    string BuildUserPrompt(TInput input);
}

/// <summary>
/// AI prompt service for constructing context-specific system instructions and prompts for various AI operations.
/// </summary>
/// <remarks>
/// Provides methods for:
/// - Building system instructions with tone-specific guidance (matching, customization, analysis)
/// - Retrieving system instructions by provider and tone
/// - Constructing matching prompts for job ad and resume keyword matching
/// - Building customizer selection prompts for ranking resume sections
/// - Building AI assistant analysis prompts for text/file analysis
/// </remarks>
public interface IAiPromptService
{
    /// <summary>
    /// Retrieves the system instruction for the specified provider with optional tone modification.
    /// </summary>
    /// <param name="providerName">The AI provider name (e.g., "gemini", "openai").</param>
    /// <param name="tone">The prompt tone (e.g., "AiAssistedCvManipulator", "CustomizerSelection", "HeuristicAnalyzer", "ValidationAssistant"). Defaults to provider standard.</param>
    /// <returns>The system instruction string for the AI.</returns>
    string GetSystemInstruction(string providerName, string tone = null);

    /// <summary>
    /// Builds a context-specific prompt for keyword matching between a job ad and a resume.
    /// </summary>
    /// <param name="jdText">The job description text.</param>
    /// <param name="resumeJson">The resume JSON.</param>
    /// <param name="tone">The prompt tone string for context-specific guidance.</param>
    /// <returns>The constructed prompt string.</returns>
    string BuildMatchingPrompt(string jdText, string resumeJson, string tone);

    /// <summary>
    /// Builds a context-specific instruction for resume section selection based on a job ad.
    /// </summary>
    /// <param name="jobAdText">The job advertisement text.</param>
    /// <param name="maxSelections">Maximum number of sections to select.</param>
    /// <param name="minConfidencePercent">Minimum confidence threshold (0-100).</param>
    /// <returns>The constructed instruction string.</returns>
    string BuildCustomizerSelectionInstruction(string jobAdText, int maxSelections, int minConfidencePercent);

    /// <summary>
    /// Builds a context-specific instruction for AI analysis of input text/file using local heuristics.
    /// </summary>
    /// <param name="inputText">The text to analyze.</param>
    /// <param name="localHeuristicReport">Summary of heuristic analysis results.</param>
    /// <returns>The constructed instruction string.</returns>
    string BuildHeuristicAnalyzerInstruction(string inputText, string localHeuristicReport);
}
