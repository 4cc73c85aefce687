using LanneVio.Abstractions;

namespace LanneVio.Modules.AiCustomizer;

// Handles AI selection flow: build request, send, read response, then refine list.
// If AI needs a second pass (reranking), this does that too.
public sealed class AICustomizerSelectionCoordinator
{
    /// <summary>
    /// The first pass asks for this many times the wanted count, so the second pass has candidates
    /// to choose from.
    /// </summary>
    private const int _rerankCandidateMultiplier = 3;
    /// <summary>
    /// Both the requested count and the first-pass count are capped at this value.
    /// </summary>
    private const int _maxAiSelectionsLimit = 20;

    private readonly IAiRewriteAssistant _aiAssistant;
    private readonly IAiPromptService _aiPromptService;

    public AICustomizerSelectionCoordinator(IAiRewriteAssistant aiAssistant, IAiPromptService aiPromptService)
    {
        _aiAssistant = aiAssistant ?? throw new ArgumentNullException(nameof(aiAssistant));
        _aiPromptService = aiPromptService ?? throw new ArgumentNullException(nameof(aiPromptService));
    }

    public async Task<AICustomizerCatalogSelectionOutcome> SelectAsync(
        AICustomizerSelectionCatalog catalog,
        string jobAdText,
        int maxSelections,
        int minConfidencePercent,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        // First pass asks for more items than needed, then second pass narrows to best candidates.
        int normalizedMaxSelections = Math.Clamp(maxSelections, 1, _maxAiSelectionsLimit);
        // Example: maxSelections 4 asks for 12 candidates; maxSelections 10 asks for 20, not 30,
        // because of the limit.
        int firstPassMaxSelections = Math.Min(_maxAiSelectionsLimit, normalizedMaxSelections * _rerankCandidateMultiplier);

        AiRewriteResult aiResult = await RunSelectionPassAsync(
            jobAdText,
            catalog,
            firstPassMaxSelections,
            minConfidencePercent,
            cancellationToken).ConfigureAwait(false);

        if (!aiResult.Success || string.IsNullOrWhiteSpace(aiResult.Content))
        {
            // A failed or empty first pass yields no selections, while still returning the AI
            // result.
            return new AICustomizerCatalogSelectionOutcome(aiResult, Array.Empty<AICustomizerSelectionEngine.SelectedItemResult>());
        }

        IReadOnlyList<AICustomizerSelectionEngine.SelectedItemResult> selected = AICustomizerSelectionEngine.SelectTopItems(
            catalog,
            jobAdText,
            aiResult.Content,
            firstPassMaxSelections,
            minConfidencePercent);

        // A second pass runs only when the first returns more than the requested count, and only
        // over those candidates, so the AI narrows a short list.
        if (selected.Count > normalizedMaxSelections)
        {
            // Every selected id came from this catalog, so the lookup is expected to find each
            // one.
            AICustomizerSelectionCatalog rerankCatalog = new(selected.Select(item => catalog.FindById(item.Id)!));
            AiRewriteResult rerankResult = await RunSelectionPassAsync(
                jobAdText,
                rerankCatalog,
                normalizedMaxSelections,
                minConfidencePercent,
                cancellationToken).ConfigureAwait(false);

            // A failed or empty second pass keeps the first-pass selection rather than returning
            // nothing.
            if (rerankResult.Success && !string.IsNullOrWhiteSpace(rerankResult.Content))
            {
                selected = AICustomizerSelectionEngine.SelectTopItems(
                    rerankCatalog,
                    jobAdText,
                    rerankResult.Content,
                    normalizedMaxSelections,
                    minConfidencePercent);
            }
        }

        // Keep UI output ordered by catalog position so it stays stable and user-friendly.
        // Final safety cap: if AI returns extra ids, keep only the top N
        // after reranking because the order list is still the refined list.
        selected = selected
            .Take(normalizedMaxSelections)
            .OrderBy(item => catalog.FindById(item.Id)!.Order)
            .ToArray();

        // The outcome always carries the first-pass result, even when the selection comes from the
        // second pass.
        return new AICustomizerCatalogSelectionOutcome(aiResult, selected);
    }

    private Task<AiRewriteResult> RunSelectionPassAsync(
        string jobAdText,
        AICustomizerSelectionCatalog catalog,
        int maxSelections,
        int minConfidencePercent,
        CancellationToken cancellationToken)
    {
        string instruction = _aiPromptService.BuildCustomizerSelectionInstruction(
            jobAdText,
            maxSelections,
            minConfidencePercent);

        return _aiAssistant.GenerateRewriteInsightAsync(
            instruction,
            catalog.ToJson(),
            "CustomizerSelection",
            cancellationToken);
    }
}
