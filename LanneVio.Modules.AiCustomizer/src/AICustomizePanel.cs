/*
 * Hosts a two-pane CV customizer with a source tree on the left and the customized CV on the
 * right, plus a job-ad text box that spans both columns below them. The code treats each tree as
 * root, then section heading at level 1, then entry at level 2. Manual editing uses the context
 * menu, Ctrl+Right, Shift-click, Delete and drag and drop, and these end in the base panel's
 * AddToRightTree or in RemoveNodeFromRightTree. RunAiExtractionAsync builds a node catalog from
 * the left tree and asks the AI assistant to pick nodes in one or two passes. It lifts each pick
 * to its level-2 entry, inserts it, and records the pick in _aiMetadataByRightNode under the
 * right-tree node. That dictionary drives the confidence tint in owner drawing, the hover tooltip
 * and HasAiGeneratedContent, and removals prune it.
 */
using LanneVio.Abstractions;
using LanneVio.Modules.AiCustomizer;
using LanneVio.SharedResources;
using System.ComponentModel;

namespace LanneVio.Modules.Customizer
{
    /// <summary>
    /// Drag, ghost, hover and drop-highlight handlers, the level sets and AddToRightTree come from
    /// BaseCustomizePanel. This class adds the AI pass, the job-ad row and the confidence painting.
    /// </summary>
    public sealed class CustomizePanel : BaseCustomizePanel
    {
        /// <summary>
        /// Starting value for MaxAiSelections. The setter keeps it within
        /// _minAiSelections.._maxAiSelectionsLimit.
        /// </summary>
        private const int _defaultMaxAiSelections = 5;
        /// <summary>
        /// The first AI pass asks for this many times MaxAiSelections, capped at
        /// _maxAiSelectionsLimit, so the rerank pass has candidates to choose from.
        /// </summary>
        private const int _rerankCandidateMultiplier = 3;
        private const int _minAiSelections = 1;
        private const int _maxAiSelectionsLimit = 20;
        /// <summary>
        /// Starting floor for MinAiConfidencePercent. It is also the lower bound of the medium band
        /// in MapConfidenceToBackColor, whatever the current floor is.
        /// </summary>
        private const int _defaultMinAiConfidencePercent = 60;
        private const int _minAiConfidencePercentLimit = 0;
        private const int _maxAiConfidencePercentLimit = 100;
        private readonly IAiRewriteAssistant _aiAssistant;
        private readonly IAiPromptService _aiPromptService;
        private readonly IAppLogger _logger;
        private readonly Label _labelLeft;
        private readonly Label _labelRight;
        private readonly TreeView _leftTree;
        private readonly TreeView _rightTree;
        private readonly TableLayoutPanel _table;
        private readonly Label _jobAdLabel;
        private readonly TextBox _jobAdTextBox;
        private readonly ContextMenuStrip _leftContextMenu;
        private readonly ToolStripMenuItem _collapseMenuItem;
        private readonly ToolStripSeparator _menuSeparator;
        private readonly ToolStripMenuItem _addToCustomCvMenuItem;

        /// <summary>
        /// Maps a node in the right tree to the AI pick that produced it. TreeNode has no equality
        /// override, so lookups match by reference. A node that is copied or replaced therefore
        /// loses its entry. RunAiExtractionAsync fills this map and clears it at the start of each
        /// run. RemoveNodeFromRightTree and HandleRightTreeChanged prune it.
        /// </summary>
        private readonly Dictionary<TreeNode, AICustomizerSelectionEngine.SelectedNodeResult>
            _aiMetadataByRightNode = new();

        /// <summary>
        /// Read and written through MaxAiSelections, whose setter clamps the value. The field
        /// starts at the default.
        /// </summary>
        private int _maxAiSelections = _defaultMaxAiSelections;

        private int _minAiConfidencePercent = _defaultMinAiConfidencePercent;
        private const int _jobAdRowHeight = 180;
        /// <summary>
        /// Records only the last requested visibility. The setter applies it to the job-ad panel
        /// and the third table row.
        /// </summary>
        private bool _aiControlsVisible = true;
        /// <summary>
        /// Background colors for confidence bands: high from 80, medium from 60, low below 60.
        /// </summary>
        private static readonly Color _confidenceHighBackColor = Color.FromArgb(226, 246, 234);
        private static readonly Color _confidenceMediumBackColor = Color.FromArgb(255, 246, 214);
        private static readonly Color _confidenceLowBackColor = Color.FromArgb(255, 229, 229);

        public CustomizePanel(
            IAiRewriteAssistant aiAssistant,
            IAiPromptService aiPromptService,
            IAppLogger logger)
        {
            // All three services are required, and a null argument fails construction at once.
            _aiAssistant = aiAssistant ?? throw new ArgumentNullException(nameof(aiAssistant));
            _aiPromptService = aiPromptService ?? throw new ArgumentNullException(nameof(aiPromptService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            Dock = DockStyle.Fill;

            // Starts with two columns. AttachJobAdControlsUnderMasterdata replaces the row layout
            // at the end of the constructor.
            _table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2
            };

            _labelLeft = new Label
            {
                AutoSize = true,
                Text = Resource1.Label_Sourcedata,
                Margin = new Padding(0)
            };

            _labelRight = new Label
            {
                AutoSize = true,
                Text = Resource1.AICustomizer_Label_CustomizedCv,
                Margin = new Padding(0)
            };

            _leftTree = new TreeView
            {
                Dock = DockStyle.Fill,
                AllowDrop = true
            };

            // The right tree is a DropHighlightTreeView but is exposed through the TreeView-typed
            // RightTree property.
            _rightTree = new DropHighlightTreeView
            {
                Dock = DockStyle.Fill,
                AllowDrop = true
            };

            _collapseMenuItem = new ToolStripMenuItem(Resource1.Context_Collapse);
            _menuSeparator = new ToolStripSeparator();
            _addToCustomCvMenuItem = new ToolStripMenuItem(Resource1.Context_AddToCustomCV);
            _leftContextMenu = new ContextMenuStrip();
            _leftContextMenu.Items.AddRange(
            [
                _collapseMenuItem,
                _menuSeparator,
                _addToCustomCvMenuItem
            ]);
            // Enabled state is worked out each time the menu opens, from LeftTree.SelectedNode.
            // The right-click handler on NodeMouseClick sets that node to the clicked one.
            _leftContextMenu.Opening += (_, e) =>
            {
                TreeNode? node = LeftTree.SelectedNode;
                bool allowedLevel = node is not null && AllowedContextMenuLevels.Contains(node.Level);
                // Collapse is offered only for a node at an allowed level that is expanded and has
                // children. A collapsed heading or a leaf entry leaves it disabled.
                _collapseMenuItem.Enabled = allowedLevel && node is not null && node.Nodes.Count > 0 && node.IsExpanded;
                _addToCustomCvMenuItem.Enabled = allowedLevel;
            };
            _leftTree.ContextMenuStrip = _leftContextMenu;
            _collapseMenuItem.Click += (_, _) => CollapseSelectedNodeAndDescendants(LeftTree);
            // This handler checks only for null. The level check comes from the Opening handler,
            // which disables the item for other levels.
            _addToCustomCvMenuItem.Click += (_, _) =>
            {
                if (LeftTree.SelectedNode is null)
                {
                    return;
                }

                AddToRightTree(LeftTree.SelectedNode!);
            };

            // These two rows (a label row and a filling tree row) hold only until
            // AttachJobAdControlsUnderMasterdata clears them and adds a third row.
            _table.RowCount = 2;
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Panel leftLabelPanel = new()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            leftLabelPanel.Controls.Add(_labelLeft);

            Panel rightLabelPanel = new()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            rightLabelPanel.Controls.Add(_labelRight);

            // Row 0 holds the two headings, and row 1 holds the trees side by side at 50% width
            // each.
            _table.Controls.Add(leftLabelPanel, 0, 0);
            _table.Controls.Add(rightLabelPanel, 1, 0);
            _table.Controls.Add(_leftTree, 0, 1);
            _table.Controls.Add(_rightTree, 1, 1);

            Controls.Add(_table);

            _jobAdLabel = new Label
            {
                AutoSize = true,
                Text = Resource1.AICustomizer_JobAd_Label,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 6, 0, 4)
            };

            // 120 px tall, docked to the top of the 180 px job-ad row, below its label.
            _jobAdTextBox = new TextBox
            {
                Multiline = true,
                Height = 120,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Top
            };

            // Must run in this order before the control is used. The AiControlsVisible setter
            // indexes RowStyles[2] and reads the text box's parent panel, and both exist only
            // after AttachJobAdControlsUnderMasterdata.
            WireManualCustomizationInteractions();
            AttachJobAdControlsUnderMasterdata();
        }

        public override Label LabelLeft => _labelLeft;

        public override Label LabelRight => _labelRight;

        public override TreeView LeftTree => _leftTree;

        public override TreeView RightTree => _rightTree;

        /// <summary>
        /// Clamped to 1..20 on write. Setting 0 stores 1, and setting 50 stores 20. The value caps
        /// the second pass and the final number of picks.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int MaxAiSelections
        {
            get => _maxAiSelections;
            set => _maxAiSelections = NormalizeMaxSelections(value);
        }

        /// <summary>
        /// Clamped to 0..100 on write, so -5 stores 0 and 150 stores 100. Both AI passes send it in
        /// the prompt and the selection engine uses it as its floor.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int MinAiConfidencePercent
        {
            get => _minAiConfidencePercent;
            set => _minAiConfidencePercent = NormalizeMinConfidencePercent(value);
        }

        /// <summary>Shows or hides the job-ad row.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AiControlsVisible
        {
            get => _aiControlsVisible;
            set
            {
                _aiControlsVisible = value;
                // Hides the panel that holds the label and the text box, and sizes the third row
                // to 0 px so the trees take the space. Showing restores 180 px.
                _jobAdTextBox.Parent!.Visible = value;
                _table.RowStyles[2].Height = value ? _jobAdRowHeight : 0;
            }
        }

        /// <summary>True while the right tree holds a node added by the AI extraction.</summary>
        public bool HasAiGeneratedContent => _aiMetadataByRightNode.Keys.Any(IsInRightTree);

        public bool IsJobAdFocused => _jobAdTextBox.Focused;

        /// <summary>
        /// Called by the host after RightTreeChanged: drops the AI metadata of nodes that have left
        /// the right tree and repaints it. Raises no event.
        /// </summary>
        public void HandleRightTreeChanged()
        {
            // The matching keys are copied with ToArray first. Removing from the dictionary while
            // its Keys are being enumerated would throw.
            foreach (TreeNode key in _aiMetadataByRightNode.Keys.Where(key => !IsInRightTree(key)).ToArray())
            {
                _aiMetadataByRightNode.Remove(key);
            }

            _rightTree.Invalidate();
        }

        /// <summary>
        /// Climbs to the topmost ancestor and checks it against the right tree's roots. A node that
        /// was removed, or that sits under a removed subtree, ends at a root the tree no longer
        /// holds, so the result is false.
        /// </summary>
        private bool IsInRightTree(TreeNode node)
        {
            TreeNode root = node;
            while (root.Parent is not null)
            {
                root = root.Parent;
            }

            return _rightTree.Nodes.Contains(root);
        }

        /// <summary>
        /// Kopierer trestrukturen fra den vanlige CustomizePanel.
        /// </summary>
        public void SyncFromCustomizeTrees(TreeView sourceLeft, TreeView sourceRight)
        {
            // If either source is null, both trees are left unchanged.
            if (sourceLeft is null || sourceRight is null)
            {
                return;
            }

            _leftTree.BeginUpdate();
            _leftTree.Nodes.Clear();
            // Only the first root of each source is cloned, and any further roots are dropped. The
            // clones are new node objects. Metadata keyed on earlier right nodes therefore matches
            // nothing, and HasAiGeneratedContent and the painter ignore it.
            if (sourceLeft.Nodes.Count > 0)
            {
                _leftTree.Nodes.Add((TreeNode)sourceLeft.Nodes[0].Clone());
            }

            _leftTree.EndUpdate();

            _rightTree.BeginUpdate();
            _rightTree.Nodes.Clear();
            if (sourceRight.Nodes.Count > 0)
            {
                _rightTree.Nodes.Add((TreeNode)sourceRight.Nodes[0].Clone());
            }

            _rightTree.EndUpdate();
        }

        /// <summary>
        /// Null becomes an empty string.
        /// </summary>
        public void SetJobAdText(string text) => _jobAdTextBox.Text = text ?? string.Empty;

        /// <summary>
        /// Runs one or two AI passes. A wide first pass is used, then a rerank when it returns more
        /// than MaxAiSelections. The surviving picks are inserted into the right tree and tagged
        /// with their confidence. Returns true when the picks were added.
        /// </summary>
        public async Task<bool> RunAiExtractionAsync()
        {
            // These guards run before the wait cursor is set, so they return without touching it.
            if (_leftTree.Nodes.Count == 0)
            {
                MessageBox.Show(this, Resource1.AICustomizer_Error_NoMasterData, Resource1.AICustomizer_Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // The trimmed text is used for both passes and for the selection engine.
            string jdText = _jobAdTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(jdText))
            {
                MessageBox.Show(this, Resource1.AICustomizer_Error_NoJobAd, Resource1.AICustomizer_Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            IReadOnlyList<AICustomizerNodeCatalog.NodeCatalogItem> nodeCatalog =
                AICustomizerNodeCatalog.Build(_leftTree);

            // Size of the wide first pass. With MaxAiSelections at 5 it is min(20, max(5, 15)) =
            // 15. At 10 or more it hits the cap of 20.
            int firstPassMaxSelections = Math.Min(
                _maxAiSelectionsLimit,
                Math.Max(_maxAiSelections, _maxAiSelections * _rerankCandidateMultiplier));

            // Sikre at basics alltid er med i detaljelisten (høyre side) uten å røre venstre tre.
            EnsureBasicsSectionIncludedInRightTree();

            // Only the metadata is cleared. Nodes added by earlier runs stay in the right tree but
            // lose their tint and tooltip. The basics section added just above stays even if the
            // AI call then fails.
            _aiMetadataByRightNode.Clear();

            // The finally block turns the cursor back off on every exit from the try, including
            // the early return after a failed first pass.
            SetWaitCursor(true);
            try
            {
                AiRewriteResult firstPass = await RunCustomizerSelectionPassAsync(
                    jdText,
                    nodeCatalog,
                    firstPassMaxSelections);

                // A failed call and an empty reply are handled alike: a warning with the error
                // text, then false.
                if (!firstPass.Success || string.IsNullOrWhiteSpace(firstPass.Content))
                {
                    MessageBox.Show(
                        this,
                        AiOperationMessageFormatter.FormatFailure(firstPass.ErrorMessage, Resource1.AICustomizer_Error_AIFailed),
                        Resource1.AICustomizer_Caption,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }

                // Lets the engine resolve node ids in the AI reply back to left-tree nodes from
                // this catalog.
                IReadOnlyDictionary<string, TreeNode> firstPassNodeById =
                    AICustomizerNodeCatalog.BuildIdMap(nodeCatalog);

                // Picks below the confidence floor, or beyond the first-pass cap, are left out.
                // The later Take calls keep the first entries, so the engine's order acts as the
                // ranking.
                IReadOnlyList<AICustomizerSelectionEngine.SelectedNodeResult> selectedNodes =
                    AICustomizerSelectionEngine.SelectTopNodesWithMetadata(
                        _leftTree,
                        jdText,
                        firstPass.Content!,
                        firstPassMaxSelections,
                        _minAiConfidencePercent,
                        firstPassNodeById);

                // A rerank runs only when more nodes survive than the user wants. With
                // MaxAiSelections 5 and 12 first-pass picks, the 12 become the catalog for a
                // second pass that asks for 5. With 5 or fewer picks, only one pass runs.
                if (selectedNodes.Count > _maxAiSelections)
                {
                    // Bruk topp-treffene som kandidater i en andre, mer målrettet runde.
                    TreeNode[] rerankCandidates = selectedNodes
                        .Select(x => x.Node)
                        .Take(firstPassMaxSelections)
                        .ToArray();
                    // Builds the rerank catalog from the candidate nodes. If it comes out empty,
                    // the first-pass list is kept.
                    IReadOnlyList<AICustomizerNodeCatalog.NodeCatalogItem> rerankCatalog =
                        AICustomizerNodeCatalog.BuildFromLevel2Nodes(rerankCandidates);

                    if (rerankCatalog.Count > 0)
                    {
                        AiRewriteResult secondPass = await RunCustomizerSelectionPassAsync(
                            jdText,
                            rerankCatalog,
                            _maxAiSelections);

                        // A failed or empty second pass shows no message. The first-pass list
                        // simply stands.
                        if (secondPass.Success && !string.IsNullOrWhiteSpace(secondPass.Content))
                        {
                            IReadOnlyDictionary<string, TreeNode> rerankNodeById =
                                AICustomizerNodeCatalog.BuildIdMap(rerankCatalog);
                            IReadOnlyList<AICustomizerSelectionEngine.SelectedNodeResult> reranked =
                                AICustomizerSelectionEngine.SelectTopNodesWithMetadata(
                                    _leftTree,
                                    jdText,
                                    secondPass.Content!,
                                    _maxAiSelections,
                                    _minAiConfidencePercent,
                                    rerankNodeById);

                            // An empty rerank result also falls back to the first-pass list.
                            if (reranked.Count > 0)
                            {
                                selectedNodes = reranked;
                            }
                        }
                    }
                }

                // This final cap applies on every path, so a first-pass list that was never
                // reranked is also trimmed to MaxAiSelections.
                selectedNodes = selectedNodes
                    .Take(_maxAiSelections)
                    .ToArray();

                // Picks are lifted to their level-2 entries, deduplicated and sorted before
                // insertion. A pick counts and gets metadata only when a right-tree node is found
                // for it. Because of FindAddedRightTreeNode's fallback, an entry that was already
                // present also counts and gets tagged.
                int addedCount = 0;
                foreach (AICustomizerSelectionEngine.SelectedNodeResult selectedNode in
                         OrderSelectedNodesLikeManualInsertion(selectedNodes))
                {
                    TreeNode? addedRightNode = AddSelectedNodeToRightTree(selectedNode.Node);
                    if (addedRightNode is not null)
                    {
                        _aiMetadataByRightNode[addedRightNode] = selectedNode;
                        addedCount++;
                    }
                }

                // The count reported is the number of nodes that reached the right tree.
                MessageBox.Show(
                    this,
                    string.Format(Resource1.AICustomizer_Info_AddedSections, addedCount),
                    Resource1.AICustomizer_Caption,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // Counted over the trimmed pick list, before lifting and deduplication, so the two
                // figures can add up to more than addedCount.
                int nodesWithScore = selectedNodes.Count(item => item.Confidence.HasValue);
                int nodesWithoutScore = selectedNodes.Count - nodesWithScore;
                MessageBox.Show(
                    this,
                    string.Format(Resource1.AICustomizer_Info_ConfidenceSummary, nodesWithScore, nodesWithoutScore),
                    Resource1.AICustomizer_Caption,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                MessageBox.Show(
                    this,
                    Resource1.AICustomizer_Info_ConfidenceHoverHint,
                    Resource1.AICustomizer_Caption,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                MessageBox.Show(
                    this,
                    Resource1.AICustomizer_Info_VerifySuggestion,
                    Resource1.AICustomizer_Caption,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from either pass or from insertion is logged with its message
                // only, shown as an error, and ends in the false return below.
                _logger.LogWarning("AI-customizer feilet: {Msg}", ex.Message);
                MessageBox.Show(
                    this,
                    AiOperationMessageFormatter.FormatFailure(ex.Message, Resource1.AICustomizer_Error_AIFailed),
                    Resource1.AICustomizer_Caption,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                SetWaitCursor(false);
            }

            // Reached only when the catch block ran.
            return false;
        }

        /// <summary>
        /// Rebuilds the table's rows from scratch: an auto-sized label row, a tree row taking the
        /// remaining height, and a fixed 180 px job-ad row whose panel spans both columns. The
        /// label is added after the text box, so that with both docked to the top the label sits
        /// above.
        /// </summary>
        private void AttachJobAdControlsUnderMasterdata()
        {
            Panel jobAdPanel = new()
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 4, 6, 0)
            };
            jobAdPanel.Controls.Add(_jobAdTextBox);
            jobAdPanel.Controls.Add(_jobAdLabel);

            _table.RowCount = 3;
            _table.RowStyles.Clear();
            _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _table.RowStyles.Add(new RowStyle(SizeType.Absolute, _jobAdRowHeight));
            _table.Controls.Add(jobAdPanel, 0, 2);
            _table.SetColumnSpan(jobAdPanel, 2);
        }

        /// <summary>
        /// Snapshots the right tree's entries before inserting, so the inserted node can be told
        /// apart afterwards. A pick at level 2 or deeper is replaced by its level-2 entry. For a
        /// level-3 item under entry E of heading H, E is inserted. A pick at level 0 or 1 is
        /// inserted as it is.
        /// </summary>
        private TreeNode? AddSelectedNodeToRightTree(TreeNode selectedNode)
        {
            IReadOnlyList<TreeNode> before = SnapshotRightTreeLevel2Nodes();

            TreeNode? sourceLevel2 = FindAncestorAtLevel(selectedNode, 2);
            if (sourceLevel2 is not null)
            {
                AddToRightTree(sourceLevel2);
                return FindAddedRightTreeNode(before, sourceLevel2);
            }

            if (selectedNode.Level <= 2)
            {
                AddToRightTree(selectedNode);
                return FindAddedRightTreeNode(before, selectedNode);
            }

            return null;
        }

        /// <summary>
        /// Walks up while the node is deeper than the target level. It returns the ancestor exactly
        /// at that level, or null when the start node is shallower. A level-4 node with target 2
        /// yields its grandparent, and a level-1 node yields null.
        /// </summary>
        private static TreeNode? FindAncestorAtLevel(TreeNode node, int level)
        {
            TreeNode? current = node;
            while (current is not null && current.Level > level)
            {
                current = current.Parent;
            }

            return current?.Level == level ? current : null;
        }

        /// <summary>
        /// Lifts each pick to its level-2 entry and keeps the first pick per FullPath, ignoring
        /// case, together with its confidence and source. It then sorts by heading index and then
        /// by entry index, with parentless nodes last. For picks H2/E0, H0/E3 and a child of H2/E0,
        /// the result is H0/E3 then H2/E0. OrderBy is stable, so ties keep their input order.
        /// </summary>
        private static IReadOnlyList<AICustomizerSelectionEngine.SelectedNodeResult> OrderSelectedNodesLikeManualInsertion(
            IEnumerable<AICustomizerSelectionEngine.SelectedNodeResult>? selectedNodes)
        {
            // Null input yields an empty list rather than throwing.
            if (selectedNodes is null)
            {
                return [];
            }

            HashSet<string> seenPaths = new(StringComparer.OrdinalIgnoreCase);
            List<AICustomizerSelectionEngine.SelectedNodeResult> normalized = [];
            foreach (AICustomizerSelectionEngine.SelectedNodeResult selectedNode in selectedNodes)
            {
                TreeNode nodeToInsert = FindAncestorAtLevel(selectedNode.Node, 2) ?? selectedNode.Node;
                if (seenPaths.Add(nodeToInsert.FullPath))
                {
                    normalized.Add(new AICustomizerSelectionEngine.SelectedNodeResult(nodeToInsert, selectedNode.Confidence, selectedNode.Source));
                }
            }

            List<AICustomizerSelectionEngine.SelectedNodeResult> orderedList = [];
            orderedList.AddRange(normalized
                .OrderBy(node => node.Node.Parent?.Index ?? int.MaxValue)
                .ThenBy(node => node.Node.Index));
            return orderedList;
        }

        /// <summary>
        /// Collects every node at level 2, meaning the children of each heading under each root.
        /// FindAddedRightTreeNode compares against this set to spot new nodes.
        /// </summary>
        private IReadOnlyList<TreeNode> SnapshotRightTreeLevel2Nodes()
        {
            if (_rightTree.Nodes.Count == 0)
            {
                return [];
            }

            List<TreeNode> snapshot = [];
            foreach (TreeNode root in _rightTree.Nodes)
            {
                foreach (TreeNode heading in root.Nodes)
                {
                    foreach (TreeNode entry in heading.Nodes)
                    {
                        if (entry.Level == 2)
                        {
                            snapshot.Add(entry);
                        }
                    }
                }
            }

            return snapshot;
        }

        private TreeNode? FindAddedRightTreeNode(
            IReadOnlyList<TreeNode> before,
            TreeNode sourceLevel2)
        {
            HashSet<TreeNode> beforeSet = new(before);
            // Right-tree nodes are matched by heading text, not by reference, against the text of
            // the source entry's parent heading.
            string? sectionText = sourceLevel2.Parent?.Text;

            // Returns null when the right tree is empty or the source has no parent heading with
            // visible text.
            if (_rightTree.Nodes.Count == 0 || string.IsNullOrWhiteSpace(sectionText))
            {
                return null;
            }

            // First pass: return the first entry under a heading with matching text that was not
            // in the snapshot, i.e. one that insertion just created.
            foreach (TreeNode rootSection in _rightTree.Nodes)
            {
                foreach (TreeNode heading in rootSection.Nodes)
                {
                    if (!string.Equals(heading.Text, sectionText, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    foreach (TreeNode candidate in heading.Nodes)
                    {
                        if (candidate.Level == 2 && !beforeSet.Contains(candidate))
                        {
                            return candidate;
                        }
                    }
                }
            }

            // Hvis samme nodetekst finnes i button og detail, velg samme heading som kilden.
            foreach (TreeNode rootSection in _rightTree.Nodes)
            {
                foreach (TreeNode heading in rootSection.Nodes)
                {
                    if (!string.Equals(heading.Text, sectionText, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Fallback for when insertion created nothing new, e.g. the entry was already
                    // present. It returns the existing entry with the same text, so the pick is
                    // still tagged.
                    foreach (TreeNode candidate in heading.Nodes)
                    {
                        if (candidate.Level == 2 &&
                            string.Equals(candidate.Text, sourceLevel2.Text, StringComparison.OrdinalIgnoreCase))
                        {
                            return candidate;
                        }
                    }
                }
            }

            // Null here means the pick gets no metadata and is not counted as added.
            return null;
        }

        /// <summary>
        /// Sets the wait cursor on the panel, both trees, the text box and the whole application.
        /// DoEvents processes pending messages so the cursor change shows before the awaited call
        /// starts.
        /// </summary>
        private void SetWaitCursor(bool enabled)
        {
            UseWaitCursor = enabled;
            _leftTree.UseWaitCursor = enabled;
            _rightTree.UseWaitCursor = enabled;
            _jobAdTextBox.UseWaitCursor = enabled;
            Cursor = enabled ? Cursors.WaitCursor : Cursors.Default;
            Application.UseWaitCursor = enabled;
            Application.DoEvents();
        }

        /// <summary>
        /// Looks only among the first left root's direct children for one named "basics", ignoring
        /// case. It adds the first match and does nothing when none exists.
        /// </summary>
        private void EnsureBasicsSectionIncludedInRightTree()
        {
            if (_leftTree.Nodes.Count == 0)
            {
                return;
            }

            foreach (TreeNode child in _leftTree.Nodes[0].Nodes)
            {
                if (string.Equals(child.Text, "basics", StringComparison.OrdinalIgnoreCase))
                {
                    AddToRightTree(child);
                    return;
                }
            }
        }

        /// <summary>
        /// Clamps to 1..20, so 0 becomes 1 and 25 becomes 20.
        /// </summary>
        private static int NormalizeMaxSelections(int value) =>
            Math.Max(_minAiSelections, Math.Min(_maxAiSelectionsLimit, value));

        /// <summary>
        /// Clamps to 0..100.
        /// </summary>
        private static int NormalizeMinConfidencePercent(int value) =>
            Math.Max(_minAiConfidencePercentLimit, Math.Min(_maxAiConfidencePercentLimit, value));

        /// <summary>
        /// Both trees share sibling-collapsing on expand, label-click toggling, right-click
        /// selection and drag-ghost feedback. Only the right tree is owner-drawn and shows
        /// confidence tooltips, and only the left tree accepts drops that remove nodes from the
        /// right.
        /// </summary>
        private void WireManualCustomizationInteractions()
        {
            _leftTree.BeforeExpand += (_, e) =>
            {
                if (e.Node is not null)
                {
                    CollapseSiblingsOnExpand(e.Node);
                }
            };

            _rightTree.BeforeExpand += (_, e) =>
            {
                if (e.Node is not null)
                {
                    CollapseSiblingsOnExpand(e.Node);
                }
            };

            _leftTree.ItemDrag += Tree_ItemDrag_Left;
            _rightTree.ItemDrag += Tree_ItemDrag_Right;

            _leftTree.DragEnter += Tree_DragEnter_CopyOrNone;
            _leftTree.DragOver += LeftTree_DragOver_RemoveFromRight;
            _leftTree.DragDrop += LeftTree_DragDrop_RemoveFromRight;

            _rightTree.DragEnter += Tree_DragEnter_CopyOrNone;
            _rightTree.DragDrop += Tree_DragDrop_ToRight;
            _rightTree.DragOver += TreeViewRight_DragOver;
            _rightTree.DragLeave += TreeViewRight_DragLeave;

            _leftTree.KeyDown += TreeViewLeft_KeyDown_CtrlRightToAdd;
            _rightTree.KeyDown += TreeViewRight_KeyDown_Delete;

            _leftTree.MouseUp += ToggleExpandOnLabelClick;
            _rightTree.MouseUp += ToggleExpandOnLabelClick;

            // Right-clicking selects the node, so the context menu and later key handlers that
            // read SelectedNode act on the clicked node.
            _leftTree.NodeMouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    _leftTree.SelectedNode = e.Node;
                }
            };

            _rightTree.NodeMouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    _rightTree.SelectedNode = e.Node;
                }
            };

            _leftTree.DrawMode = TreeViewDrawMode.Normal;
            _leftTree.MouseMove += TreeViewLeft_MouseMove;
            _leftTree.MouseLeave += TreeViewLeft_MouseLeave;
            _leftTree.GiveFeedback += TreeView_GiveFeedback_UpdateGhost;
            _leftTree.QueryContinueDrag += TreeView_QueryContinueDrag_EndGhost;

            // With OwnerDrawText the control still draws lines and expand glyphs. DrawNode paints
            // only the text area.
            _rightTree.DrawMode = TreeViewDrawMode.OwnerDrawText;
            _rightTree.DrawNode += TreeViewRight_DrawNodeWithConfidence;
            _rightTree.MouseMove += TreeViewRight_MouseMove;
            _rightTree.MouseLeave += TreeViewRight_MouseLeave;
            _rightTree.GiveFeedback += TreeView_GiveFeedback_UpdateGhost;
            _rightTree.QueryContinueDrag += TreeView_QueryContinueDrag_EndGhost;
            _rightTree.NodeMouseHover += RightTree_NodeMouseHover_ShowAiConfidence;
        }

        /// <summary>
        /// Background priority is selection, then drop target, then hover, then confidence tint,
        /// then the node's own back color, then the tree's back color. A null node or unexpected
        /// sender falls back to default drawing.
        /// </summary>
        private void TreeViewRight_DrawNodeWithConfidence(object? sender, DrawTreeNodeEventArgs e)
        {
            if (e.Node is null || sender is not TreeView treeView)
            {
                e.DrawDefault = true;
                return;
            }

            bool selected = (e.State & TreeNodeStates.Selected) == TreeNodeStates.Selected;
            bool focused = (e.State & TreeNodeStates.Focused) == TreeNodeStates.Focused;
            bool hovered = ReferenceEquals(e.Node, _hoveredRightNode);
            bool dropTarget = _dropHighlightActive && ReferenceEquals(e.Node, _dropTargetNode);

            Font font = e.Node.NodeFont ?? treeView.Font;
            Color confidenceBackColor = ResolveConfidenceBackColor(e.Node);
            // A node with confidence 85 gets the high band color even if it has its own BackColor.
            // A node without metadata, or whose pick has no score, shows its own or the tree's
            // color.
            Color baseBackColor = confidenceBackColor.IsEmpty
                ? e.Node.BackColor.IsEmpty ? treeView.BackColor : e.Node.BackColor
                : confidenceBackColor;
            Color backColor = selected
                ? SystemColors.Highlight
                : dropTarget ? _dropHighlightBackColor : hovered ? _hoverBackColor : baseBackColor;
            Color foreColor = selected
                ? SystemColors.HighlightText
                : e.Node.ForeColor.IsEmpty ? treeView.ForeColor : e.Node.ForeColor;
            Rectangle bounds = e.Bounds;

            using (SolidBrush backgroundBrush = new(backColor))
            {
                e.Graphics.FillRectangle(backgroundBrush, bounds);
            }

            TextRenderer.DrawText(
                e.Graphics,
                e.Node.Text,
                font,
                e.Bounds,
                foreColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // Draws the focus rectangle in the colors just chosen, so it stays visible on a tinted
            // background.
            if (focused)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, foreColor, backColor);
            }

            // The drop-target border is skipped on the selected node, whose highlight already
            // marks it.
            if (dropTarget && !selected)
            {
                ControlPaint.DrawBorder(
                    e.Graphics,
                    bounds,
                    SystemColors.ControlDark,
                    ButtonBorderStyle.Solid);
            }
        }

        /// <summary>
        /// Serializes the catalog to JSON and builds the instruction from the job ad, the selection
        /// cap and the current confidence floor. It sends both to the assistant under the
        /// "CustomizerSelection" tag. Both passes go through here and differ only in catalog and
        /// cap.
        /// </summary>
        private async Task<AiRewriteResult> RunCustomizerSelectionPassAsync(
            string jdText,
            IReadOnlyList<AICustomizerNodeCatalog.NodeCatalogItem> catalog,
            int maxSelections)
        {
            string nodeCatalogJson = AICustomizerNodeCatalog.ToJson(catalog);
            string instruction = _aiPromptService.BuildCustomizerSelectionInstruction(
                jdText,
                maxSelections,
                _minAiConfidencePercent);

            return await _aiAssistant.GenerateRewriteInsightAsync(
                instruction,
                nodeCatalogJson,
                "CustomizerSelection");
        }

        /// <summary>
        /// Returns Color.Empty when the node has no metadata or its pick carries no confidence. The
        /// painter treats Empty as "no tint".
        /// </summary>
        private Color ResolveConfidenceBackColor(TreeNode node)
        {
            if (!_aiMetadataByRightNode.TryGetValue(node, out AICustomizerSelectionEngine.SelectedNodeResult? meta) ||
                meta.Confidence is not int confidence)
            {
                return Color.Empty;
            }

            return MapConfidenceToBackColor(confidence);
        }

        /// <summary>
        /// The band limits are fixed: 80 maps to high, 79 and 60 to medium, and 59 to low. They do
        /// not follow MinAiConfidencePercent.
        /// </summary>
        private static Color MapConfidenceToBackColor(int confidence)
        {
            if (confidence >= 80)
            {
                return _confidenceHighBackColor;
            }

            if (confidence >= _defaultMinAiConfidencePercent)
            {
                return _confidenceMediumBackColor;
            }

            return _confidenceLowBackColor;
        }

        /// <summary>
        /// Shows a tip only for nodes that have AI metadata, with the score when one exists and a
        /// "no score" text otherwise.
        /// </summary>
        private void RightTree_NodeMouseHover_ShowAiConfidence(object? sender, TreeNodeMouseHoverEventArgs e)
        {
            if (e.Node is null || sender is not TreeView treeView)
            {
                return;
            }

            if (!_aiMetadataByRightNode.TryGetValue(e.Node, out AICustomizerSelectionEngine.SelectedNodeResult? selectedMeta))
            {
                return;
            }

            string confidenceText = selectedMeta.Confidence.HasValue
                ? string.Format(Resource1.AICustomizer_Info_NodeConfidenceTooltip, selectedMeta.Confidence.Value)
                : Resource1.AICustomizer_Info_NodeConfidenceMissingTooltip;

            ShowNodeHoverTip(treeView, confidenceText);
        }

        /// <summary>
        /// Gives level-1 headings accordion behavior: expanding heading B collapses A and C under
        /// the same root. Roots and entries expand without affecting siblings.
        /// </summary>
        private static void CollapseSiblingsOnExpand(TreeNode node)
        {
            if (node.Level != 1 || node.Parent is null)
            {
                return;
            }

            foreach (TreeNode sibling in node.Parent.Nodes)
            {
                if (!ReferenceEquals(sibling, node))
                {
                    sibling.Collapse();
                }
            }
        }

        /// <summary>
        /// Ctrl+Right adds the selected left node only when GetDragEffect would allow copying it by
        /// drag, so the keyboard follows the drag rules.
        /// </summary>
        private void TreeViewLeft_KeyDown_CtrlRightToAdd(object? sender, KeyEventArgs e)
        {
            if (!e.Control || e.KeyCode != Keys.Right)
            {
                return;
            }

            TreeNode? node = LeftTree.SelectedNode;
            if (node is null || GetDragEffect(node, allowRoot: true) != DragDropEffects.Copy)
            {
                return;
            }

            e.Handled = true;
            // SuppressKeyPress keeps the key from reaching the TreeView, so it does not also run
            // its own Right-arrow navigation.
            e.SuppressKeyPress = true;
            AddToRightTree(node);
        }

        /// <summary>
        /// Delete never removes a root. Under a heading named "basics" it uses the basics level
        /// set, and elsewhere the general drag level set. Only the direct parent's text is checked.
        /// </summary>
        private void TreeViewRight_KeyDown_Delete(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Delete)
            {
                return;
            }

            TreeNode? node = _rightTree.SelectedNode;
            if (node is null)
            {
                return;
            }

            bool allowed;
            if (node.Parent == null)
            {
                allowed = false;
            }
            else if (string.Equals(node.Parent.Text, "basics", StringComparison.OrdinalIgnoreCase))
            {
                allowed = DnDAllowedLevelsInBasics.Contains(node.Level);
            }
            else
            {
                allowed = DnDAllowedLevels.Contains(node.Level);
            }

            if (!allowed)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            RemoveNodeFromRightTree(node);
        }

        private void LeftTree_DragOver_RemoveFromRight(object? sender, DragEventArgs e)
        {
            TreeNode? dragged = e.Data?.GetData(typeof(TreeNode)) as TreeNode;
            if (dragged is null)
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            // Only nodes dragged out of the right tree are accepted, as a Move. Drags within the
            // left tree show no drop effect.
            e.Effect = ReferenceEquals(dragged.TreeView, _rightTree)
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }

        private void LeftTree_DragDrop_RemoveFromRight(object? sender, DragEventArgs e)
        {
            TreeNode? dragged = e.Data?.GetData(typeof(TreeNode)) as TreeNode;
            if (dragged is null || !ReferenceEquals(dragged.TreeView, _rightTree))
            {
                return;
            }

            RemoveNodeFromRightTree(dragged);
        }

        /// <summary>
        /// Ignores nodes that do not belong to the right tree. It drops metadata for the node and
        /// every node beneath it, removes the node, signals the change and repaints.
        /// </summary>
        private void RemoveNodeFromRightTree(TreeNode nodeToRemove)
        {
            if (!ReferenceEquals(nodeToRemove.TreeView, _rightTree))
            {
                return;
            }

            // ToArray takes a snapshot so the dictionary can be changed inside the loop. Removing
            // heading H drops the metadata of every entry under H.
            foreach (TreeNode key in _aiMetadataByRightNode.Keys
                         .Where(key => IsSameNodeOrDescendant(nodeToRemove, key))
                         .ToArray())
            {
                _aiMetadataByRightNode.Remove(key);
            }

            nodeToRemove.Remove();
            RaiseRightTreeChanged();
            _rightTree.Invalidate();
        }

        /// <summary>
        /// True when candidate is ancestor itself or lies anywhere below it, found by walking up
        /// candidate's parent chain.
        /// </summary>
        private static bool IsSameNodeOrDescendant(TreeNode ancestor, TreeNode candidate)
        {
            TreeNode? current = candidate;
            while (current is not null)
            {
                if (ReferenceEquals(current, ancestor))
                {
                    return true;
                }

                current = current.Parent;
            }

            return false;
        }

        /// <summary>
        /// Toggles expansion on a left click anywhere on the node text, not just on the glyph. It
        /// runs on MouseUp and selects the node first.
        /// </summary>
        private void ToggleExpandOnLabelClick(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || sender is not TreeView tree)
            {
                return;
            }

            TreeViewHitTestInfo hit = tree.HitTest(e.Location);
            // Clicks left of the node's bounds (indent or expand glyph) are left to the control,
            // so a glyph click is not toggled twice.
            if (hit.Node is null || e.X < hit.Node.Bounds.Left)
            {
                return;
            }

            tree.SelectedNode = hit.Node;
            // Shift-click on the left tree adds the node when drag rules allow a copy, and never
            // toggles it, even when adding is refused.
            if ((ModifierKeys & Keys.Shift) == Keys.Shift && ReferenceEquals(tree, LeftTree))
            {
                if (GetDragEffect(hit.Node, allowRoot: true) == DragDropEffects.Copy)
                {
                    AddToRightTree(hit.Node);
                }

                return;
            }

            if (hit.Node.IsExpanded)
            {
                hit.Node.Collapse();
            }
            else
            {
                hit.Node.Expand();
            }
        }

        /// <summary>
        /// Collapses depth-first, children before parent, so reopening a node later shows its
        /// subtree closed. An exception from any single Collapse is swallowed so the rest still
        /// collapse.
        /// </summary>
        private static void CollapseNodeAndDescendants(TreeNode node)
        {
            foreach (TreeNode child in node.Nodes)
            {
                CollapseNodeAndDescendants(child);
            }

            try
            {
                node.Collapse();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing without a selection. After the recursion the selected node is collapsed
        /// once more, again swallowing any exception.
        /// </summary>
        private static void CollapseSelectedNodeAndDescendants(TreeView tree)
        {
            if (tree.SelectedNode is null)
            {
                return;
            }

            CollapseNodeAndDescendants(tree.SelectedNode);
            try
            {
                tree.SelectedNode.Collapse();
            }
            catch
            {
            }
        }
    }
}
