using System;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

using LanneVio.SharedResources;

namespace LanneVio.Modules.Customizer
{
    /// <summary>
    /// Shared panel layout and tree logic for corporate and non-corporate variants.
    /// Derived classes declare all visible controls in their own .Designer.cs file and
    /// expose them through the abstract properties/methods defined here.
    /// </summary>
    public abstract class BaseCustomizePanel : UserControl
    {
        // ------------------------------------------------------------------ //
        // Raised when the user tries to exceed a trial-mode limit
        // ------------------------------------------------------------------ //

        public event EventHandler TrialLimitReached;

        /// <summary>True when the panel runs in trial mode.</summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool IsTrialMode { get; set; }

        /// <summary>
        /// Drag-and-drop allowed for level 0, 1, 2 nodes.
        /// Derived classes set this through the inspector / code if needed.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int[] DnDAllowedLevels { get; set; } = [0, 1, 2];

        /// <summary>
        /// Drag-and-drop allowed specifically for nodes inside the "basics" section, <br />
        /// i.e. level 0 and 1. <br />
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int[] DnDAllowedLevelsInBasics { get; set; } = [0, 1];
        /// <summary>
        /// Context menu is allowed for level 0, 1, 2.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int[] AllowedContextMenuLevels { get; set; } = [0,1,2];

        /// <summary>
        /// Direct edit is allowed for level 3 only.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int[] EditableLevels { get; set; } = [3];

        /// <summary>
        /// Direct edit is allowed for level 2 only, inside the "basics" section.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int[] EditableLevelsInBasics { get; set; } = [2];

        /// <summary>
        /// Maximum number of level 1 nodes directly under the root in trial mode.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int MaxLevel1NodesInTrial { get; set; } = 3;

        protected readonly ToolTip _hoverTip = new();
        protected readonly Color _hoverBackColor = Color.FromArgb(235, 244, 255);
        protected readonly Color _dropHighlightBackColor = Color.FromArgb(224, 242, 224);
        protected readonly Color _dropHighlightBorderColor = Color.FromArgb(76, 175, 80);

        protected TreeNode _hoveredLeftNode;
        protected TreeNode _hoveredRightNode;
        protected DragGhostForm _dragGhost;
        protected TreeNode _dropTargetNode;
        protected bool _dropHighlightActive;

        // ------------------------------------------------------------------ //
        // Abstract surface — each variant fills in its own labels and handlers
        // ------------------------------------------------------------------ //

        public abstract Label LabelLeft { get; }
        public abstract Label LabelRight { get; }
        public abstract TreeView LeftTree { get; }
        public abstract TreeView RightTree { get; }

        // ------------------------------------------------------------------ //
        // Events raised so the parent host can handle UI-level concerns
        // ------------------------------------------------------------------ //

        /// <summary>
        /// The user right-clicked a node in the left tree and chose "Add to Custom CV".
        /// The host is responsible for calling <see cref="AddToRightTree"/> and
        /// updating any auto-save / navigation side-effects.
        /// </summary>
        public event EventHandler<NodeEventArgs> LeftAddToCustomCv;

        /// <summary>
        /// The user right-clicked a node in the right tree and chose "Remove".
        /// The host decides whether to prompt for confirmation and then calls
        /// <see cref="RemoveRightSelectedNoUi"/> if the removal is confirmed.
        /// </summary>
        public event EventHandler<NodeEventArgs> RightRemoveWithUi;

        /// <summary>
        /// Fired after the right tree content has changed (load, drag-and-drop, remove, clear).
        /// The host uses this to trigger auto-save.
        /// </summary>
        public event EventHandler RightTreeChanged;

        /// <summary>
        /// Fired after the left tree content has changed (load from resume JSON, etc.).
        /// The host uses this to refresh visibility-dependent UI.
        /// </summary>
        public event EventHandler LeftTreeChanged;

        /// <summary>
        /// Fired when the host should treat a left-tree mouse-up the same as its former
        /// <c>TreeViewLeft_MouseUp</c> (re-sync editor + sync right highlight).
        /// </summary>
        public event MouseEventHandler LeftTreeMouseUpForward;

        // -- Constructor --

        protected BaseCustomizePanel() { }


        // ------------------------------------------------------------------ //
        // Public load methods — can be called by derived classes or the host
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Parses <paramref name="json"/> and populates the left tree with
        /// a collapsed "resume" root node.
        /// </summary>
        public virtual void PopulateLeftFromJson(string json)
        {
            // Parsing happens before the tree is cleared, so malformed JSON throws and leaves the
            // current tree as it was.
            using var doc = JsonDocument.Parse(json);
            var rootNode = new TreeNode("resume");
            AddNodesRecursively(LeftTree, rootNode, doc.RootElement);
            // BeginUpdate and EndUpdate suppress repainting while the root is swapped, so the tree
            // redraws once.
            LeftTree.BeginUpdate();
            LeftTree.Nodes.Clear();
            LeftTree.Nodes.Add(rootNode);
            LeftTree.EndUpdate();
            LeftTree.CollapseAll();
            LeftTreeChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void TreeViewLeft_NodeMouseHover(object sender, TreeNodeMouseHoverEventArgs e)
        {
        }

        protected void TreeViewRight_NodeMouseHover(object sender, TreeNodeMouseHoverEventArgs e)
        {
            if (e.Node is null || sender is not TreeView tv)
                return;

            // Right-tree nodes show a hint that the Delete key removes them.
            ShowNodeHoverTip(tv, Resource1.MouseOver_DeleteToRemove);
        }

        protected void TreeViewRight_DrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            // Painting falls back to default drawing when there is no node or no TreeView sender.
            if (e.Node is null || sender is not TreeView tv)
            {
                e.DrawDefault = true;
                return;
            }

            var isSelected = (e.State & TreeNodeStates.Selected) == TreeNodeStates.Selected;
            var isFocused = (e.State & TreeNodeStates.Focused) == TreeNodeStates.Focused;
            var isHot = ReferenceEquals(e.Node, _hoveredRightNode);
            var isDropTarget = _dropHighlightActive && ReferenceEquals(e.Node, _dropTargetNode);

            var font = e.Node.NodeFont ?? tv.Font;
            // Colour priority: selection, then drop target, then hover, then the node's own back
            // colour, then the tree's back colour.
            var backColor = isSelected
                ? SystemColors.Highlight
                : isDropTarget
                    ? _dropHighlightBackColor
                    : isHot
                        ? _hoverBackColor
                        : e.Node.BackColor.IsEmpty ? tv.BackColor : e.Node.BackColor;
            var foreColor = isSelected
                ? SystemColors.HighlightText
                : e.Node.ForeColor.IsEmpty ? tv.ForeColor : e.Node.ForeColor;

            // The row is filled from the node's left edge to the client's right edge. Math.Max
            // keeps the width at 0 when the node starts past the visible width.
            var rowBounds = new Rectangle(e.Bounds.Left, e.Bounds.Top, Math.Max(0, tv.ClientSize.Width - e.Bounds.Left), e.Bounds.Height);
            using (var backgroundBrush = new SolidBrush(backColor))
                e.Graphics.FillRectangle(backgroundBrush, rowBounds);

            TextRenderer.DrawText(e.Graphics, e.Node.Text, font, e.Bounds, foreColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            if (isFocused)
                ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, foreColor, backColor);

            // The border is skipped on selected rows, where the selection colour already marks the
            // row.
            if (isDropTarget && !isSelected)
                ControlPaint.DrawBorder(e.Graphics, rowBounds, SystemColors.ControlDark, ButtonBorderStyle.Solid);
        }

        protected void TreeViewLeft_MouseMove(object sender, MouseEventArgs e)
        {
            UpdateHoverNodeForDrag(sender as TreeView, e, ref _hoveredLeftNode, allowRoot: true);
        }

        protected void TreeViewRight_MouseMove(object sender, MouseEventArgs e)
        {
            UpdateHoverNodeForDrag(sender as TreeView, e, ref _hoveredRightNode, allowRoot: false);
        }

        protected void TreeViewLeft_MouseLeave(object sender, EventArgs e)
        {
            ClearHoverNode(sender as TreeView, ref _hoveredLeftNode);
        }

        protected void TreeViewRight_MouseLeave(object sender, EventArgs e)
        {
            ClearHoverNode(sender as TreeView, ref _hoveredRightNode);
        }

        protected void TreeViewRight_DragOver(object sender, DragEventArgs e)
        {
            if (sender is not TreeView tv)
                return;

            UpdateDropTarget(tv, e);
        }

        protected void TreeViewRight_DragLeave(object sender, EventArgs e)
        {
            ClearDropTarget(sender as TreeView);
        }

        protected void UpdateHoverNodeForDrag(TreeView tv, MouseEventArgs e, ref TreeNode hovered, bool allowRoot)
        {
            if (tv is null)
                return;

            var nodeAtPoint = tv.GetNodeAt(e.Location);
            if (nodeAtPoint != null)
            {
                // GetNodeAt matches the whole row height. This narrows the match to the node's
                // text bounds, so the empty area to the right of a node does not count as hovering
                // over it.
                if (!nodeAtPoint.Bounds.Contains(e.Location))
                    nodeAtPoint = null;
            }

            bool canDrag = nodeAtPoint != null && GetDragEffect(nodeAtPoint, allowRoot) == DragDropEffects.Copy;
            UpdateTreeCursorForDrag(tv, nodeAtPoint, canDrag);

            var next = nodeAtPoint;
            if (!canDrag)
                next = null;

            // Unchanged hover causes no repaint. Otherwise both the previous and the new node are
            // invalidated so that only their rows redraw.
            if (ReferenceEquals(next, hovered))
                return;

            if (hovered != null)
                tv.Invalidate(hovered.Bounds);

            hovered = next;

            if (hovered != null)
                tv.Invalidate(hovered.Bounds);
        }

        protected static void ClearHoverNode(TreeView tv, ref TreeNode hovered)
        {
            if (tv is null)
                return;

            // The cursor is reset even when no node was hovered.
            tv.Cursor = Cursors.Default;

            if (hovered is null)
                return;

            tv.Invalidate(hovered.Bounds);
            hovered = null;
        }

        protected static void UpdateTreeCursorForDrag(TreeView tv, TreeNode nodeAtCursor, bool canDrag)
        {
            // No node shows the default cursor, a draggable node shows SizeAll, and a
            // non-draggable node shows No.
            tv.Cursor = nodeAtCursor is null
                ? Cursors.Default
                : (canDrag ? Cursors.SizeAll : Cursors.No);
        }

        protected void UpdateDropTarget(TreeView tv, DragEventArgs e)
        {
            var draggedNode = e.Data?.GetData(typeof(TreeNode)) as TreeNode;
            if (draggedNode is null)
            {
                ClearDropTarget(tv);
                e.Effect = DragDropEffects.None;
                return;
            }

            // Drag-over always evaluates with allowRoot true, so roots and parent nodes from
            // either tree count as valid drops.
            var effect = GetDragEffect(draggedNode, allowRoot: true);
            e.Effect = effect;
            if (effect != DragDropEffects.Copy)
            {
                ClearDropTarget(tv);
                return;
            }

            Point clientPoint = tv.PointToClient(new Point(e.X, e.Y));
            TreeNode targetNode = tv.GetNodeAt(clientPoint);
            // The highlight is refreshed when the node under the pointer changes or when it was
            // cleared. The old row is invalidated first so it repaints without the highlight. The
            // target may be null over empty space, and the border still shows then.
            if (!ReferenceEquals(targetNode, _dropTargetNode) || !_dropHighlightActive)
            {
                if (_dropTargetNode != null)
                    InvalidateRow(tv, _dropTargetNode);

                _dropTargetNode = targetNode;
                _dropHighlightActive = true;
                SetRightTreeDropBorder(true);
                if (_dropTargetNode != null)
                    InvalidateRow(tv, _dropTargetNode);
            }
        }

        protected void ClearDropTarget(TreeView tv)
        {
            // Without a TreeView nothing can be invalidated, but the highlight state and the
            // border are still reset.
            if (tv is null)
            {
                _dropTargetNode = null;
                _dropHighlightActive = false;
                SetRightTreeDropBorder(false);
                return;
            }

            if (_dropTargetNode != null)
                InvalidateRow(tv, _dropTargetNode);

            _dropTargetNode = null;
            _dropHighlightActive = false;
            SetRightTreeDropBorder(false);
        }

        /// <summary>Toggles the drop border on the right tree control.</summary>
        protected void SetRightTreeDropBorder(bool show)
        {
            // The border toggles only when the right tree is a DropHighlightTreeView; other tree
            // types are left alone.
            if (RightTree is DropHighlightTreeView dropHighlightTree)
                dropHighlightTree.ShowDropBorder = show;
        }

        protected static void InvalidateRow(TreeView tv, TreeNode node)
        {
            var bounds = node.Bounds;
            // The width is widened to the client edge because the draw handler fills the full row,
            // not just the text bounds.
            bounds.Width = Math.Max(bounds.Width, tv.ClientSize.Width - bounds.Left);
            tv.Invalidate(bounds);
        }

        protected void TreeView_GiveFeedback_UpdateGhost(object sender, GiveFeedbackEventArgs e)
        {
            UpdateDragGhostPosition();
            e.UseDefaultCursors = true;
        }

        protected void TreeView_QueryContinueDrag_EndGhost(object sender, QueryContinueDragEventArgs e)
        {
            // The ghost and the drop highlight are also cleared here on drop or cancel.
            // EndDragGhost returns early once the ghost is null, so a later call from ItemDrag's
            // finally does nothing.
            if (e.Action is DragAction.Drop or DragAction.Cancel)
            {
                EndDragGhost();
                ClearDropTarget(RightTree);
            }
        }

        protected void StartDragGhost(TreeView tv, TreeNode node)
        {
            // Only one ghost exists at a time; a second start while one is showing is ignored.
            if (_dragGhost != null)
                return;

            var font = node.NodeFont ?? tv.Font;
            var color = node.ForeColor.IsEmpty ? tv.ForeColor : node.ForeColor;
            _dragGhost = new DragGhostForm(node.Text, font, color);
            _dragGhost.Show();
            UpdateDragGhostPosition();
        }

        protected void UpdateDragGhostPosition()
        {
            if (_dragGhost is null)
                return;

            var position = Control.MousePosition;
            // The ghost sits 12 px right of and below the pointer, in screen coordinates.
            _dragGhost.UpdatePosition(new Point(position.X + 12, position.Y + 12));
        }

        protected void EndDragGhost()
        {
            if (_dragGhost is null)
                return;

            _dragGhost.Close();
            _dragGhost.Dispose();
            _dragGhost = null;
        }

        protected void ShowNodeHoverTip(TreeView tv, string message)
        {
            var mousePosition = tv.PointToClient(Cursor.Position);
            mousePosition.Offset(16, 16);
            // The tip appears 16 px right of and below the pointer and hides after 3500 ms.
            _hoverTip.Show(message, tv, mousePosition, 3500);
        }

        protected void Tree_ItemDrag_Left(object s, ItemDragEventArgs e)
        {
            if (e.Item is not TreeNode node || s is not TreeView tv)
                return;

            var effect = GetDragEffect(node, allowRoot: true);
            if (effect == DragDropEffects.None)
                return;

            try
            {
                // Actually drag and drop with controlled effect, <br />
                // e.g disallow removing from left tree, allow adding.
                StartDragGhost(tv, node);
                // DoDragDrop blocks until the drag ends, so the finally block removes the ghost
                // only after a drop or cancel.
                tv.DoDragDrop(e.Item, effect);
            }
            finally
            {
                EndDragGhost();
            }
        }

        protected void Tree_ItemDrag_Right(object s, ItemDragEventArgs e)
        {
            if (e.Item is not TreeNode node || s is not TreeView tv)
                return;

            // Actually drag and drop with controlled effect, <br />
            // e.g disallow removing from right tree, allow moving within right tree.
            var effect = GetDragEffect(node, allowRoot: false);
            if (effect == DragDropEffects.None)
                return;

            try
            {
                StartDragGhost(tv, node);
                tv.DoDragDrop(e.Item, effect);
            }
            finally
            {
                EndDragGhost();
            }
        }

        protected void Tree_DragEnter_CopyOrNone(object s, DragEventArgs e)
        {
            // DragEnter accepts any TreeNode payload as a copy; DragOver then narrows the effect
            // per node.
            e.Effect = (e.Data?.GetDataPresent(typeof(TreeNode)) ?? false)
                       ? DragDropEffects.Copy
                       : DragDropEffects.None;
        }

        protected void Tree_DragDrop_ToRight(object s, DragEventArgs e)
        {
            // Drops that do not carry a TreeNode are ignored.
            if (e.Data?.GetData(typeof(TreeNode)) is not TreeNode draggedNode)
                return;

            AddToRightTree(draggedNode);
            ClearDropTarget(RightTree);
        }

        protected DragDropEffects GetDragEffect(TreeNode draggedNode, bool allowRoot)
        {
            // -- Root node => allowed when copying/dropping from left --
            bool isRoot = draggedNode.Parent is null;

            // -- Special treatment for children of "basics":
            // drag and drop level 0 and 1 only --
            bool isInBasics = draggedNode.Parent?.Text.Equals("basics", StringComparison.CurrentCultureIgnoreCase) ?? false;

            // Roots are copyable only when allowRoot is true, which covers dragging from the left
            // tree and drag-over checks.
            if (isRoot)
                return allowRoot ? DragDropEffects.Copy : DragDropEffects.None;
            else if (isInBasics)
            {
                // This branch applies only to direct children of a node whose text is "basics",
                // compared case-insensitively. Their level must appear in
                // DnDAllowedLevelsInBasics, or the drag is refused.
                return DnDAllowedLevelsInBasics.Contains(draggedNode.Level) ? DragDropEffects.Copy : DragDropEffects.None;
            }
            else if (DnDAllowedLevels.Contains(draggedNode.Level) && (!allowRoot || draggedNode.Nodes.Count > 0))
                return DragDropEffects.Copy;
            else
                return DragDropEffects.None;
        }

        /// <summary>
        /// Raises <see cref="LeftAddToCustomCv"/> so the host can add the node to the
        /// right panel and perform any auto-save / panel-switching side-effects.
        /// </summary>
        protected void RaiseLeftAddToCustomCv(NodeEventArgs e)
            => LeftAddToCustomCv?.Invoke(this, e);

        /// <summary>
        /// Raises <see cref="RightRemoveWithUi"/> so the host can show confirmation
        /// and perform any auto-save / panel-switching side-effects.
        /// </summary>
        protected void RaiseRightRemoveWithUi(NodeEventArgs e)
            => RightRemoveWithUi?.Invoke(this, e);

        /// <summary>Raises <see cref="RightTreeChanged"/> (triggers auto-save).</summary>
        protected void RaiseRightTreeChanged()
            => RightTreeChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Raises <see cref="LeftTreeChanged"/> (refreshes visibility-dependent UI).</summary>
        protected void RaiseLeftTreeChanged()
            => LeftTreeChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Raises <see cref="LeftTreeMouseUpForward"/> for host left-tree sync logic.</summary>
        protected void RaiseLeftTreeMouseUpForward(MouseEventArgs e)
            => LeftTreeMouseUpForward?.Invoke(this, e);

        // ------------------------------------------------------------------ //
        // Shared tree-manipulation methods
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Replaces the left tree's sole root node with <paramref name="root"/>.
        /// Raises <see cref="LeftTreeChanged"/>.
        /// </summary>
        public virtual void SetLeftRoot(TreeNode root)
        {
            LeftTree.BeginUpdate();
            LeftTree.Nodes.Clear();
            LeftTree.Nodes.Add(root);
            LeftTree.EndUpdate();
            LeftTree.CollapseAll();
            LeftTreeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Replaces the right tree's sole root node with <paramref name="root"/>.
        /// Raises <see cref="RightTreeChanged"/>.
        /// </summary>
        public virtual void SetRightRoot(TreeNode root)
        {
            RightTree.BeginUpdate();
            RightTree.Nodes.Clear();
            RightTree.Nodes.Add(root);
            RightTree.EndUpdate();
            // The right tree is fully expanded after loading, while the left tree stays collapsed.
            RightTree.ExpandAll();
            RightTreeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removes the currently selected right-tree node without showing UI.
        /// Called by the host after it obtains user confirmation.
        /// Raises <see cref="RightTreeChanged"/>.
        /// </summary>
        public virtual void RemoveRightSelectedNoUi()
        {
            var node = RightTree.SelectedNode;
            // With no selection nothing is removed, but RightTreeChanged is still raised.
            node?.Remove();
            RightTreeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Counts the total number of level 1 nodes directly under the root of the
        /// right tree.  Used to enforce the <see cref="MaxLevel1NodesInTrial"/> limit.
        /// </summary>
        protected static int CountLevel1Nodes(TreeView rightTree)
        {
            int count = 0;
            // This counts the children of every top-level node. With the single root this panel
            // keeps, it equals the number of sections under that root.
            foreach (TreeNode root in rightTree.Nodes)
                count += root.Nodes.Count;
            return count;
        }

        /// <summary>
        /// Adds <paramref name="draggedNode"/> into the right tree using the
        /// variant-specific placement rules defined by the derived classes.
        /// Raises <see cref="RightTreeChanged"/>.
        /// </summary>
        public virtual void AddToRightTree(TreeNode draggedNode)
        {
            int nodeLevel = draggedNode.Level;

            // Resolve target parent names using generic level-based lookup.
            string l0Target = nodeLevel == 0
                                ? draggedNode.Text
                                : draggedNode.Parent?.Parent?.Text;   // level-2 node → grand-parent
            // For a level 2 node this is the direct parent, e.g. "work" for resume → work → job,
            // and it names the level 1 node the item is placed under.
            string l1Target = nodeLevel == 1
                                ? draggedNode.Text
                                : draggedNode.Parent?.Text;           // level-1 or wrap → direct parent

            if (nodeLevel == 0)
            {
                // The limit is checked against the dragged root's direct children. For example, a
                // root with 4 sections and MaxLevel1NodesInTrial = 3 is rejected and nothing is
                // copied.
                if (IsTrialMode && draggedNode.Nodes.Count > MaxLevel1NodesInTrial)
                {
                    OnTrialLimitReached();
                    return;
                }
                // Dropping a level 0 node replaces the whole right tree rather than merging into
                // it.
                RightTree.Nodes.Clear();
                // A clone is added so the left tree keeps its own node; a TreeNode can belong to
                // only one tree at a time.
                var level0Node = (TreeNode)draggedNode.Clone();
                RightTree.Nodes.Add(level0Node);
                RightTreeChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // If no l0 name can be resolved, the right root is looked up or created under the name
            // "resume".
            string root = l0Target ?? "resume";
            // Ensure the l0 parent exists under the right root.
            var rootNode = TreeViewHelper.FindNodeByText(RightTree.Nodes, root);
            if (rootNode == null)
                rootNode = RightTree.Nodes.Add(root);

            if (nodeLevel == 1)
            {
                // Check whether a level-1 node with the same text already exists so that
                // we can replace it (overwrite) rather than add a duplicate.
                var existingLevel1 = TreeViewHelper.FindNodeByText(rootNode.Nodes, l1Target);
                // Replacing an existing section with the same text leaves the count unchanged, so
                // only a genuinely new section counts against the trial limit.
                if (IsTrialMode && existingLevel1 == null
                        && CountLevel1Nodes(RightTree) >= MaxLevel1NodesInTrial)
                {
                    OnTrialLimitReached();
                    return;
                }
                // The old section is removed before the clone is added, so a repeated drop
                // overwrites it rather than duplicating it.
                if (existingLevel1 != null)
                    rootNode.Nodes.Remove(existingLevel1);

                var level1Node = (TreeNode)draggedNode.Clone();
                rootNode.Nodes.Add(level1Node);
                RightTree.ExpandAll();
                RightTreeChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // If the level 1 parent is missing from the right tree, it is created by text before
            // the level 2 node is inserted; in trial mode only while the limit allows a new section.
            var level1Target = TreeViewHelper.FindNodeByText(rootNode.Nodes, l1Target);
            if (IsTrialMode && level1Target == null && CountLevel1Nodes(RightTree) >= MaxLevel1NodesInTrial)
            {
                OnTrialLimitReached();
                return;
            }
            TreeViewHelper.InsertLevel2Node(
                level1Target ?? rootNode.Nodes.Add(l1Target),
                draggedNode);
            RightTreeChanged?.Invoke(this, EventArgs.Empty);
        }

        protected internal static void AddNodesRecursively(TreeView tv, TreeNode parent, JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var prop in el.EnumerateObject())
                    {
                        JsonValueKind kind = prop.Value.ValueKind;
                        // Object and array properties become a node named after the key, with
                        // their content nested beneath it.
                        if (kind is JsonValueKind.Object or JsonValueKind.Array)
                        {
                            var childNode = new TreeNode(prop.Name);
                            parent.Nodes.Add(childNode);
                            AddNodesRecursively(tv, childNode, prop.Value);
                        }
                        else
                        {
                            // A primitive property becomes a single leaf like "age: 30", and the
                            // Tag holds the same text.
                            var textValue = $"{prop.Name}: {prop.Value}";
                            parent.Nodes.Add(new TreeNode(textValue) { Tag = textValue });
                        }
                    }
                    break;

                case JsonValueKind.Array:
                    foreach (var item in el.EnumerateArray())
                    {
                        JsonValueKind itemKind = item.ValueKind;
                        if (itemKind is JsonValueKind.String or JsonValueKind.Number or
                            JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null)
                        {
                            var itemText = item.ToString();
                            parent.Nodes.Add(new TreeNode(itemText) { Tag = itemText });
                        }
                        else
                        {
                            string display;
                            // Entries under "work" or "volunteer" show the preferred label plus
                            // the position in brackets, e.g. "Acme (Engineer)". The position is
                            // added only if it is a string.
                            if (parent.Text.Equals("work", StringComparison.CurrentCultureIgnoreCase)
                                || parent.Text.Equals("volunteer", StringComparison.CurrentCultureIgnoreCase))
                            {
                                if (item.TryGetProperty("position", out var posVal) && posVal.ValueKind == JsonValueKind.String)
                                    display = $"{GetPreferredLabel(item)} ({posVal.GetString()})";
                                else
                                    display = GetPreferredLabel(item);
                            }
                            else if (parent.Text.Equals("projects", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // Entries under "projects" add the "entity" string in brackets the
                                // same way.
                                if (item.TryGetProperty("entity", out var entityVal) && entityVal.ValueKind == JsonValueKind.String)
                                    display = $"{GetPreferredLabel(item)} ({entityVal.GetString()})";
                                else
                                    display = GetPreferredLabel(item);
                            }
                            else
                                display = GetPreferredLabel(item);
                            var childNode = new TreeNode(display);
                            parent.Nodes.Add(childNode);
                            AddNodesRecursively(tv, childNode, item);
                        }
                    }
                    break;

                default:
                    // Primitive value directly at the root or inside a property wrapper.
                    var primText = el.ToString();
                    parent.Nodes.Add(new TreeNode(primText) { Tag = primText });
                    break;
            }
        }


        protected static string GetPreferredLabel(JsonElement item)
        {
            // Non-object items are labelled with their raw JSON text.
            if (item.ValueKind != JsonValueKind.Object)
                return item.ToString();

            // Keys are tried in this order, and the first one holding a string wins. For example,
            // an object with both "name" and "title" is labelled by its name.
            string[] keys = ["name", "title", "language", "institution", "organization", "network", "position"];
            foreach (var k in keys)
            {
                if (item.TryGetProperty(k, out var value) && value.ValueKind == JsonValueKind.String)
                    return (value.GetString() ?? "[" + k + "]");
            }

            // This label is used when none of the keys holds a string value.
            return "[Item]";
        }

        protected void OnTrialLimitReached()
        {
            // A subscribed handler replaces the default message box, so the host controls how the
            // limit is reported.
            if (TrialLimitReached != null)
                TrialLimitReached(this, EventArgs.Empty);
            else
                MessageBox.Show(Resource1.Msg_TrialLimitReached,
                                Resource1.Caption_TrialLimit,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
        }
    }
}
