/*
 * Pairs an AI rewrite result with the selection engine's per-item results.
 */
using LanneVio.Abstractions;

namespace LanneVio.Modules.AiCustomizer;

public sealed record AICustomizerCatalogSelectionOutcome(
    AiRewriteResult AiResult,
    IReadOnlyList<AICustomizerSelectionEngine.SelectedItemResult> SelectedItems);
