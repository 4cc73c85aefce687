/*
 * Turns the tree into a catalog snapshot, has the coordinator pick catalog items for the job ad
 * text, and maps each picked id back to its tree node. The catalog passed to the coordinator and
 * the node lookup come from the same snapshot, so the ids the coordinator returns match the
 * lookup's keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanneVio.Modules.AiCustomizer;

public static class AICustomizerSelectionCoordinatorTreeExtensions
{
    public static async Task<AICustomizerSelectionOutcome> SelectTopNodesAsync(
        this AICustomizerSelectionCoordinator coordinator,
        TreeView leftTree,
        string jobAdText,
        int maxSelections,
        int minConfidencePercent,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(coordinator);

        // The snapshot is built before the await, so later edits to the tree cannot desynchronise
        // the catalog from the node lookup.
        var snapshot = AICustomizerNodeCatalog.Build(leftTree);
        var catalogOutcome = await coordinator.SelectAsync(
            snapshot.Catalog,
            jobAdText,
            maxSelections,
            minConfidencePercent,
            cancellationToken);

        var selectedNodes = new List<AICustomizerTreeSelection.SelectedNodeResult>();
        // Results keep the coordinator's order, and each node carries its confidence and source.
        selectedNodes.AddRange(catalogOutcome.SelectedItems
            .Select(item => new AICustomizerTreeSelection.SelectedNodeResult(
                snapshot.NodesById[item.Id],
                item.Confidence,
                item.Source)));

        return new AICustomizerSelectionOutcome(
            catalogOutcome.AiResult,
            selectedNodes);
    }
}
