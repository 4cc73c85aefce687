/*
 * Picks the tree nodes that best match a job ad by sending an AI assistant a JSON catalog of the
 * tree and mapping its reply back to nodes. SelectTopNodesAsync runs a wide first pass and, if
 * that returns more nodes than wanted, repeats the prompt over only those candidates. The reranked
 * list replaces the first-pass list only when it is non-empty. The result is then trimmed,
 * collapsed to level-2 ancestors and sorted by tree position. Both passes go through
 * RunSelectionPassAsync.
 */
using LanneVio.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanneVio.Modules.AiCustomizer;

public sealed class AICustomizerSelectionCoordinator
{
    /// <summary>
    /// The first pass asks for this many times the wanted count, so the rerank has extra candidates
    /// to choose from.
    /// </summary>
    private const int _rerankCandidateMultiplier = 3;
    private const int _maxAiSelectionsLimit = 20;
    private readonly IAiRewriteAssistant _aiAssistant;
    private readonly IAiPromptService _aiPromptService;
    public AICustomizerSelectionCoordinator(IAiRewriteAssistant aiAssistant, IAiPromptService aiPromptService)
    {
        _aiAssistant = aiAssistant ?? throw new ArgumentNullException(nameof(aiAssistant));
        _aiPromptService = aiPromptService ?? throw new ArgumentNullException(nameof(aiPromptService));
    }

    public async Task<AICustomizerSelectionOutcome> SelectTopNodesAsync(
        TreeView leftTree,
        string jobAdText,
        int maxSelections,
        int minConfidencePercent,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(leftTree);

        var nodeCatalog = AICustomizerNodeCatalog.Build(leftTree);
        // Example: maxSelections 0 becomes 1 and the first pass asks for 3. A value of 5 asks for
        // 15, and 10 is capped at 20. If the multiplication overflows to a negative value,
        // Math.Max falls back to the normalized count and Math.Min still caps it at 20.
        var normalizedMaxSelections = Math.Max(1, maxSelections);
        var firstPassMaxSelections = Math.Min(
            _maxAiSelectionsLimit,
            Math.Max(normalizedMaxSelections, normalizedMaxSelections * _rerankCandidateMultiplier));

        var aiResult = await RunSelectionPassAsync(
            jobAdText,
            nodeCatalog,
            firstPassMaxSelections,
            minConfidencePercent,
            cancellationToken);
        // On failure or an empty reply, the AI result is returned with no nodes, so the caller
        // still gets the status and content.
        if (!aiResult.Success || string.IsNullOrWhiteSpace(aiResult.Content))
        {
            return new AICustomizerSelectionOutcome(
                aiResult,
                Array.Empty<AICustomizerSelectionEngine.SelectedNodeResult>());
        }

        // The id map turns the ids in the AI reply back into catalog entries.
        var idMap = AICustomizerNodeCatalog.BuildIdMap(nodeCatalog);
        var selectedNodes = AICustomizerSelectionEngine.SelectTopNodesWithMetadata(
            leftTree,
            jobAdText,
            aiResult.Content!,
            firstPassMaxSelections,
            minConfidencePercent,
            idMap);

        // The rerank runs only when the first pass found more nodes than wanted.
        if (selectedNodes.Count > normalizedMaxSelections)
        {
            // Candidates keep the order in which the first pass returned them.
            var level2Candidates = new List<TreeNode>();
            level2Candidates.AddRange(selectedNodes
                .Select(x => x.Node)
                .Take(firstPassMaxSelections));

            // If this catalog is empty, no second call is made and the first-pass list stands.
            var rerankCatalog = AICustomizerNodeCatalog.BuildFromLevel2Nodes(level2Candidates);
            if (rerankCatalog.Count > 0)
            {
                var rerankResult = await RunSelectionPassAsync(
                    jobAdText,
                    rerankCatalog,
                    normalizedMaxSelections,
                    minConfidencePercent,
                    cancellationToken);
                if (rerankResult.Success && !string.IsNullOrWhiteSpace(rerankResult.Content))
                {
                    var rerankIdMap = AICustomizerNodeCatalog.BuildIdMap(rerankCatalog);
                    var rerankedSelection = AICustomizerSelectionEngine.SelectTopNodesWithMetadata(
                        leftTree,
                        jobAdText,
                        rerankResult.Content,
                        normalizedMaxSelections,
                        minConfidencePercent,
                        rerankIdMap);

                    // An empty rerank is ignored, so a weak second reply cannot wipe out a usable
                    // first-pass result.
                    if (rerankedSelection.Count > 0)
                    {
                        selectedNodes = rerankedSelection;
                    }
                }
            }
        }

        // This cap is still needed because a first-pass list that was not reranked can exceed the
        // wanted count.
        var boundedSelection = selectedNodes
            .Take(normalizedMaxSelections)
            .ToList();
        var orderedSelection = OrderSelectedNodesLikeManualInsertion(boundedSelection);

        // The outcome carries the first-pass AI result even when the rerank supplied the nodes.
        return new AICustomizerSelectionOutcome(
            aiResult,
            orderedSelection);
    }

    private async Task<AiRewriteResult> RunSelectionPassAsync(
        string jobAdText,
        IReadOnlyList<AICustomizerNodeCatalog.NodeCatalogItem> catalog,
        int maxSelections,
        int minConfidencePercent,
        CancellationToken cancellationToken)
    {
        var catalogJson = AICustomizerNodeCatalog.ToJson(catalog);
        var aiInstruction = _aiPromptService.BuildCustomizerSelectionInstruction(
            jobAdText,
            maxSelections,
            minConfidencePercent);
        return await _aiAssistant.GenerateRewriteInsightAsync(
            aiInstruction,
            catalogJson,
            "CustomizerSelection",
            cancellationToken);
    }

    /// <summary>
    /// Each node is replaced by its level-2 ancestor, and the first entry for each path (compared
    /// case-insensitively) keeps its confidence and source. Sorting is by the parent's index, then
    /// by the node's own index. So a node at parent 0, index 2 comes before one at parent 1, index
    /// 0, and parentless nodes go last.
    /// </summary>
    private static IReadOnlyList<AICustomizerSelectionEngine.SelectedNodeResult> OrderSelectedNodesLikeManualInsertion(
        IEnumerable<AICustomizerSelectionEngine.SelectedNodeResult> selectedNodes)
    {
        if (selectedNodes == null)
        {
            return Array.Empty<AICustomizerSelectionEngine.SelectedNodeResult>();
        }

        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<AICustomizerSelectionEngine.SelectedNodeResult>();
        foreach (var selected in selectedNodes)
        {
            // Nodes above level 2 have no such ancestor, so they are kept as they are.
            var level2Anchor = FindAncestorAtLevel(selected.Node, level: 2) ?? selected.Node;
            if (seenPaths.Add(level2Anchor.FullPath))
            {
                normalized.Add(new AICustomizerSelectionEngine.SelectedNodeResult(
                    level2Anchor,
                    selected.Confidence,
                    selected.Source));
            }
        }

        var ordered = new List<AICustomizerSelectionEngine.SelectedNodeResult>();
        ordered.AddRange(normalized
            .OrderBy(node => node.Node.Parent?.Index ?? int.MaxValue)
            .ThenBy(node => node.Node.Index));

        return ordered;
    }

    /// <summary>
    /// Walks up through parents until the level is no deeper than the target. Returns null when the
    /// node starts shallower than that level.
    /// </summary>
    private static TreeNode? FindAncestorAtLevel(TreeNode node, int level)
    {
        var current = node;
        while (current != null && current.Level > level)
        {
            current = current.Parent;
        }

        if (current == null || current.Level != level)
        {
            return null;
        }

        return current;
    }
}
