/*
 * Adds a validation tab to the main form and checks the JSON behind either the left (master data)
 * or right (AI customized) tree of the customize panel against a schema. Each run normalizes the
 * payload and validates it. It then repairs or drops date-format errors that point at the root,
 * shows the result and updates the status bar. A pending left-side JSON (_pendingLeftJson with
 * _pendingLeftPath) takes priority over the left tree; once it is valid it is written to disk, and
 * the pending fields are cleared. The JSON editor edits either the whole payload or one node found
 * from a validation path, merges the edit back, revalidates, rebuilds the tree and runs validation
 * again.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanneVio.Modules.Customizer;
using LanneVio.Modules.Validator;
using LanneVio.Validator;
using LanneVio.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace LanneVio;

public partial class MainForm
{
    /// <summary>
    /// Can be called repeatedly: the page, the panel, the event subscriptions, the tab insertion
    /// and the handler are each created or attached once, guarded by null checks and the
    /// _validationPanelWired and _validationTabWired flags, so subscriptions are never duplicated.
    /// </summary>
    private void EnsureValidationTab()
    {
        if (tabControl1 == null)
            return;

        if (_validationTabPage == null)
        {
            _validationTabPage = new TabPage
            {
                Name = "tabPageValidation",
                UseVisualStyleBackColor = true,
                Text = Localizer.Get("Tab_Validation")
            };
        }

        if (_validationPanel == null)
        {
            // The panel comes from the DI container; GetRequiredService throws if ValidatorPanel
            // is not registered.
            _validationPanel = _services.GetRequiredService<ValidatorPanel>();
        }

        _validationPanel.Dock = DockStyle.Fill;

        if (!_validationPanelWired)
        {
            // Clicking an error path in the validation panel focuses the matching node in the
            // tree.
            _validationPanel.PathSelected += (_, path) => FocusPathInTree(path);
            _validationPanelWired = true;
        }

        // If the page holds anything other than the panel, it is cleared so the panel becomes its
        // only child.
        if (!_validationTabPage.Controls.Contains(_validationPanel))
        {
            _validationTabPage.Controls.Clear();
            _validationTabPage.Controls.Add(_validationPanel);
        }

        if (!tabControl1.TabPages.Contains(_validationTabPage))
        {
            // The tab is inserted second; Math.Min clamps the index, so with 0 pages it goes at
            // index 0 and with 3 pages at index 1.
            int insertIndex = Math.Min(1, tabControl1.TabPages.Count);
            tabControl1.TabPages.Insert(insertIndex, _validationTabPage);
        }

        if (_validationTabChangeHandler == null)
        {
            // Kept in a field so the same delegate instance is subscribed once; selecting the
            // validation tab runs validation, and every tab change refreshes the View menu.
            _validationTabChangeHandler = (_, __) =>
            {
                if (ReferenceEquals(tabControl1.SelectedTab, _validationTabPage))
                {
                    RunValidation();
                }

                UpdateViewMenuModules();
            };
        }

        if (!_validationTabWired)
        {
            tabControl1.SelectedIndexChanged += _validationTabChangeHandler;
            _validationTabWired = true;
        }
    }

    private void RunValidation()
    {
        if (_validationPanel == null || _customizePanel == null)
            return;

        // The target is read from a static property and saved in _lastValidationTarget, which
        // OpenJsonEditor uses when no validation panel exists.
        var target = ValidatorPanel.SelectedTarget;
        _lastValidationTarget = target;
        var selectedTree = target == ValidatorTarget.MasterData ? _customizePanel.LeftTree : _customizePanel.RightTree;
        // With an empty tree, master data falls back to the pending JSON if there is one;
        // otherwise an info message is shown.
        if (selectedTree.Nodes.Count == 0)
        {
            if (target == ValidatorTarget.MasterData && !string.IsNullOrWhiteSpace(_pendingLeftJson))
            {
                ValidatePendingLeftJson();
                return;
            }

            _validationPanel.ShowInfo(target == ValidatorTarget.MasterData
                ? Localizer.Get("Validation_NoMasterdataToValidate")
                : Localizer.Get("Validation_NoDataToValidate"));
            SetGeneralStatus(Localizer.Get("Status_Ready"));
            if (target == ValidatorTarget.MasterData)
            {
                // Having no left data counts as invalid pending state, which disables the Save
                // menu items in UpdatePendingLeftState.
                _pendingLeftIsValid = false;
                UpdatePendingLeftState();
            }
            return;
        }
        string payload;

        try
        {
            // Pending left JSON overrides the left tree even when the tree has nodes.
            if (target == ValidatorTarget.MasterData && !string.IsNullOrWhiteSpace(_pendingLeftJson))
            {
                payload = _pendingLeftJson;
            }
            else
            {
                // Use the treeview itself as the single source of truth.
                payload = ConvertTreeViewChildrenForFile(selectedTree);
            }

            var normalized = JsonValidationHelper.NormalizeJson(payload);
            var result = _jsonValidationHelper.ValidateSchema(normalized);
            TryRemapMissingPaths(result, normalized);
            DisplayValidationResultWithOptionalAi(normalized, result);
            UpdateValidationStatus(result);

            // The payload is kept as pending only when a pending path exists; a valid result is
            // auto-saved with showMessage false, and on success that save clears the pending
            // state.
            if (target == ValidatorTarget.MasterData && !string.IsNullOrWhiteSpace(_pendingLeftPath))
            {
                _pendingLeftJson = payload;
                _pendingLeftIsValid = result.IsValid;
                UpdatePendingLeftState();

                if (result.IsValid)
                {
                    SavePendingLeftJson(false);
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from tree conversion, normalization or the schema check are shown in the
            // panel and logged instead of being rethrown.
            _validationPanel.ShowInfo(string.Format(Localizer.Get("Validation_Failed"), ex.Message));
            _logger.LogError(ex, "Validation failed");
        }
    }

    /// <summary>
    /// A null or blank path edits the whole payload; a path edits only the node it locates, wrapped
    /// under its own key.
    /// </summary>
    private void OpenJsonEditor(string? path = null)
    {
        if (_customizePanel == null)
            return;

        var target = _validationPanel != null ? ValidatorPanel.SelectedTarget : _lastValidationTarget;
        var selectedTree = target == ValidatorTarget.MasterData ? _customizePanel.LeftTree : _customizePanel.RightTree;
        // Only the AI customized CV target marks the file as unsaved after an edit.
        var isRightTreeEditor = target == ValidatorTarget.AICustomizedCV;

        if (selectedTree.Nodes.Count == 0)
        {
            // With an empty tree, editing can go on only for master data that has pending JSON.
            if (target != ValidatorTarget.MasterData || string.IsNullOrWhiteSpace(_pendingLeftJson))
            {
                MessageBox.Show(Localizer.Get("Validation_NoDataToEdit"), Localizer.Get("Dialog_EditJson_Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        var json = target == ValidatorTarget.MasterData && !string.IsNullOrWhiteSpace(_pendingLeftJson)
            ? _pendingLeftJson!
            : ConvertTreeViewChildrenForFile(selectedTree);

        // A parse failure leaves rootNode null: a whole-document edit still opens the raw text,
        // but a selected-path edit is refused below.
        JsonNode? rootNode;
        try
        {
            rootNode = JsonNode.Parse(json);
        }
        catch
        {
            rootNode = null;
        }
        var editorNode = rootNode;
        JsonNode? parentNodeForSelectedPath = null;
        string? pathKey = null;
        var hasSelectedPath = false;
        var parentIsArray = false;
        string? selectedRootPropertyName = null;

        if (!string.IsNullOrWhiteSpace(path))
        {
            if (rootNode == null)
            {
                MessageBox.Show(Localizer.Get("Validation_EditSelectedRequiresValidJson"), Localizer.Get("Dialog_EditJson_Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // TryLocateNode returns the node, its parent and its key under the parent; the key is
            // an index string when the parent is an array.
            var segments = ParseValidationPath(path);
            if (!TryLocateNode(rootNode, segments, out var selectedNode, out parentNodeForSelectedPath, out pathKey) || selectedNode == null)
            {
                MessageBox.Show(string.Format(CultureInfo.CurrentCulture, Localizer.Get("Msg_CouldNotLocateFormat"), path), Localizer.Get("Dialog_EditJson_Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            editorNode = selectedNode;
            hasSelectedPath = true;
        }

        // The selected node is wrapped in an object keyed by its key, so selecting a property
        // "name" with value "Ann" opens {"name":"Ann"}, and array element 2 opens {"2":{...}}.
        // DeepClone is needed because a JsonNode can belong to only one parent.
        if (hasSelectedPath && editorNode != null && parentNodeForSelectedPath != null && !string.IsNullOrWhiteSpace(pathKey))
        {
            parentIsArray = parentNodeForSelectedPath is JsonArray;
            selectedRootPropertyName = pathKey;

            // Editors expect a stable anchor on top.
            // Use the selected node name as that anchor.
            var anchored = new JsonObject
            {
                [pathKey!] = editorNode?.DeepClone()
            };
            json = anchored.ToJsonString(_jsonEditorSerializerOptions);
        }
        else
        {
            // Without a selection the whole root is re-serialized, or the raw text is kept if
            // parsing failed.
            json = editorNode == null ? json : editorNode.ToJsonString(_jsonEditorSerializerOptions);
        }

        using var dlg = new JsonEditDialog(json);
        if (!string.IsNullOrWhiteSpace(path))
            dlg.Text = string.Format(Localizer.Get("Dialog_EditJson_TitleWithPath"), path);

        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        var editedJson = dlg.JsonText;

        try
        {
            // A literal JSON null parses to null and is rejected along with text that does not
            // parse.
            var editedRoot = JsonNode.Parse(editedJson) ?? throw new InvalidOperationException(Localizer.Get("JsonEditor_InvalidJson"));
            var resolvedEditedRoot = editedRoot;
            var editedPropertyName = pathKey;

            if (hasSelectedPath)
            {
                // A selected-node edit must come back as a non-empty wrapper object.
                if (editedRoot is not JsonObject rootObj || rootObj.Count == 0)
                    throw new InvalidOperationException(Localizer.Get("JsonEditor_InvalidJson"));

                // Under an object parent the original key wins; a single different key renames the
                // property, and several keys without the original one are rejected.
                if (!parentIsArray)
                {
                    if (!string.IsNullOrWhiteSpace(selectedRootPropertyName) && rootObj.TryGetPropertyValue(selectedRootPropertyName, out var exactNode))
                    {
                        resolvedEditedRoot = exactNode;
                        editedPropertyName = selectedRootPropertyName;
                    }
                    else if (rootObj.Count == 1)
                    {
                        var only = rootObj.First();
                        if (string.IsNullOrWhiteSpace(only.Key))
                        {
                            throw new InvalidOperationException(Localizer.Get("JsonEditor_InvalidJson"));
                        }

                        resolvedEditedRoot = only.Value;
                        editedPropertyName = only.Key;
                    }
                    else
                    {
                        throw new InvalidOperationException(Localizer.Get("JsonEditor_InvalidJson"));
                    }
                }
                else if (rootObj.Count == 1)
                {
                    resolvedEditedRoot = rootObj.First().Value;
                }
                else if (!string.IsNullOrWhiteSpace(selectedRootPropertyName) && rootObj.TryGetPropertyValue(selectedRootPropertyName, out var sameKeyValue))
                {
                    resolvedEditedRoot = sameKeyValue;
                }
                else
                {
                    throw new InvalidOperationException(Localizer.Get("JsonEditor_InvalidJson"));
                }
            }

            if (resolvedEditedRoot != null)
            {
                // Cloning detaches the value from the editor's wrapper object so it can be
                // attached to a parent in the original tree.
                resolvedEditedRoot = resolvedEditedRoot.DeepClone();
            }

            // Apply edited content back into the node tree:
            // - top-level edit: root replaces entire payload.
            // - selected-node edit: only replace the selected path.
            if (parentNodeForSelectedPath == null || pathKey == null)
            {
                rootNode = resolvedEditedRoot;
            }
            else
            {
                // An object parent with a non-numeric key gets either a rename or an in-place
                // replacement.
                if (parentNodeForSelectedPath is JsonObject parentObj && !int.TryParse(pathKey, out _))
                {
                    if (hasSelectedPath
                        && !string.IsNullOrWhiteSpace(editedPropertyName)
                        && !editedPropertyName.Equals(pathKey, StringComparison.Ordinal))
                    {
                        // A rename removes the old key and sets the new one, so the renamed
                        // property comes after the remaining properties.
                        parentObj.Remove(pathKey!);
                        parentObj[editedPropertyName] = resolvedEditedRoot;
                    }
                    else
                    {
                        parentObj[pathKey!] = resolvedEditedRoot;
                    }
                }
                else if (parentNodeForSelectedPath is JsonArray parentArray && int.TryParse(pathKey, out var index))
                {
                    // The index is checked again against the array before assignment.
                    if (index < 0 || index >= parentArray.Count)
                        throw new IndexOutOfRangeException(Localizer.Get("JsonEditor_InvalidArrayIndex"));

                    parentArray[index] = resolvedEditedRoot;
                }
            }

            var normalized = rootNode!.ToJsonString(_jsonEditorSerializerOptions);

            // Master-data edits are written to the left source file before validation, so the file
            // holds the edit even if it turns out invalid; the write still passes the permission
            // and conflict checks.
            if (target == ValidatorTarget.MasterData)
            {
                var leftSourcePath = _pendingLeftPath ?? _leftSourcePath;
                if (!string.IsNullOrWhiteSpace(leftSourcePath))
                {
                    TryWritePendingLeftJson(leftSourcePath, normalized);
                }
            }

            // The edit becomes the pending JSON; an invalid result returns early, leaving the
            // previous left tree in place.
            if (target == ValidatorTarget.MasterData)
            {
                _pendingLeftJson = normalized;
                var result = ValidateJsonPayload(normalized);
                TryRemapMissingPaths(result, normalized);
                _pendingLeftIsValid = result.IsValid;
                var normalizedForLines = NormalizeJsonForLines(normalized);
                if (_validationPanel != null)
                {
                    DisplayValidationResultWithOptionalAi(normalizedForLines, result);
                }
                UpdateValidationStatus(result);
                UpdatePendingLeftState();
                if (!result.IsValid)
                    return;
            }

            // The tree is rebuilt under a root node named "resume"; master data goes to the left
            // tree through ApplyLeftRootToPendingSource, the other target replaces the right root.
            using var document = JsonDocument.Parse(normalized);
            var treeRoot = new TreeNode("resume");
            TreeViewHelper.BuildTreeFromJson(treeRoot, document.RootElement);
            if (target == ValidatorTarget.MasterData)
                ApplyLeftRootToPendingSource(treeRoot);
            else
                _customizePanel.SetRightRoot(treeRoot);
            if (target == ValidatorTarget.MasterData)
            {
                var leftSourcePath = _pendingLeftPath ?? _leftSourcePath;
                if (!string.IsNullOrWhiteSpace(leftSourcePath))
                {
                    // With a pending path, SavePendingLeftJson validates again and clears the
                    // pending state on success; otherwise the normalized text is written to the
                    // left source path.
                    if (!string.IsNullOrWhiteSpace(_pendingLeftPath))
                    {
                        SavePendingLeftJson(false);
                    }
                    else
                    {
                        TryWritePendingLeftJson(leftSourcePath, normalized);
                    }
                }
            }
            if (isRightTreeEditor)
                SetFileNotSaved(true);
            // Validation runs again against the new state; if the save cleared the pending JSON,
            // this reads the rebuilt tree.
            RunValidation();
        }
        catch (Exception ex)
        {
            // When a whole-document master-data edit fails, the raw edited text is kept as pending
            // and validated so its errors appear next to the error dialog.
            if (target == ValidatorTarget.MasterData && !hasSelectedPath)
            {
                _pendingLeftJson = editedJson;
                var result = ValidateJsonPayload(editedJson);
                TryRemapMissingPaths(result, editedJson);
                _pendingLeftIsValid = result.IsValid;
                var normalizedForLines = NormalizeJsonForLines(editedJson);
                if (_validationPanel != null)
                {
                    DisplayValidationResultWithOptionalAi(normalizedForLines, result);
                }
                UpdateValidationStatus(result);
                UpdatePendingLeftState();
            }
            MessageBox.Show(string.Format(Localizer.Get("Dialog_EditJson_Invalid"), ex.Message), Localizer.Get("Dialog_EditJson_Title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns without any message when the path is blank, the user lacks save permission or a
    /// conflict is reported (showDialog false); otherwise it writes UTF-8 without a BOM, captures a
    /// snapshot and writes an audit event. Write failures go to a message box, not to the caller.
    /// </summary>
    private void TryWritePendingLeftJson(string path, string json)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        if (!CanCurrentUser(ResolveSavePermissionForActiveResume()))
            return;

        if (TryHandleLeftSourceConcurrencyConflict(path, showDialog: false))
            return;

        try
        {
            File.WriteAllText(path, json, new UTF8Encoding(false));
            CaptureLeftSourceSnapshot(path);
            TryWriteAuditEvent("validation_pending_json_saved", "File", path, "Pending validation JSON was written to disk.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(string.Format(Localizer.Get("Validation_SaveFailed"), ex.Message), Localizer.Get("Validation_SaveCaption"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Used when the left tree is empty: validates the pending JSON and updates the panel and
    /// status; only a valid result rebuilds the left tree and auto-saves.
    /// </summary>
    private void ValidatePendingLeftJson()
    {
        if (_validationPanel == null || string.IsNullOrWhiteSpace(_pendingLeftJson))
            return;

        var result = ValidateJsonPayload(_pendingLeftJson);
        TryRemapMissingPaths(result, _pendingLeftJson);
        var normalized = NormalizeJsonForLines(_pendingLeftJson);
        DisplayValidationResultWithOptionalAi(normalized, result);
        UpdateValidationStatus(result);
        _pendingLeftIsValid = result.IsValid;
        UpdatePendingLeftState();

        if (!result.IsValid)
        {
            return;
        }

        // The tree is built from the raw pending text, not the normalized copy.
        using var document = JsonDocument.Parse(_pendingLeftJson);
        var treeRoot = new TreeNode("resume");
        TreeViewHelper.BuildTreeFromJson(treeRoot, document.RootElement);
        ApplyLeftRootToPendingSource(treeRoot);
        SavePendingLeftJson(false);
    }

    /// <summary>
    /// If normalization or validation throws, the raw text is validated instead; an exception from
    /// that second attempt reaches the caller.
    /// </summary>
    private SchemaValidationResult ValidateJsonPayload(string json)
    {
        try
        {
            var normalized = JsonValidationHelper.NormalizeJson(json);
            var result = _jsonValidationHelper.ValidateSchema(normalized);
            TryRemapMissingPaths(result, normalized);
            return result;
        }
        catch
        {
            var result = _jsonValidationHelper.ValidateSchema(json);
            TryRemapMissingPaths(result, json);
            return result;
        }
    }

    /// <summary>
    /// Date-format errors whose path is missing or root-like are moved to the first suspected
    /// invalid date path. If no such path is found they are dropped instead: one "Expected an ASCII
    /// digit" error at "#" is removed and the result becomes valid, but if a second error at
    /// "/basics" remains, IsValid is left unchanged.
    /// </summary>
    private static void TryRemapMissingPaths(SchemaValidationResult result, string json)
    {
        if (result.Errors == null || result.Errors.Count == 0)
            return;

        var suspectedPath = JsonValidationHelper.TryFindFirstInvalidDatePath(json);

        // Some validator paths are missing or map to the root.
        // Prefer an actual suspected date field if we have one.
        if (string.IsNullOrWhiteSpace(suspectedPath))
        {
            // If there is no concrete date-like value to anchor to,
            // remove unresolved generic format errors.
            int removed = 0;
            // Iterating backwards keeps RemoveAt from skipping the element that shifts into the
            // removed slot.
            for (int i = result.Errors.Count - 1; i >= 0; i--)
            {
                var error = result.Errors[i];
                if (error == null || string.IsNullOrWhiteSpace(error.Message))
                    continue;

                var isDateFormatError = IsDateFormatMessage(error.Message);
                var hasRootLikePath = IsMissingOrRootPath(error.Path);

                if (isDateFormatError && hasRootLikePath)
                {
                    result.Errors.RemoveAt(i);
                    removed++;
                }
            }

            // Validity is set to true only when this pass removed errors and none are left.
            if (removed > 0 && result.Errors.Count == 0)
            {
                result.IsValid = true;
            }

            return;
        }

        foreach (var error in result.Errors)
        {
            if (error == null || string.IsNullOrWhiteSpace(error.Message))
                continue;

            if (!IsDateFormatMessage(error.Message))
                continue;

            // Only the path is rewritten; the message stays as reported.
            if (IsMissingOrRootPath(error.Path))
            {
                error.Path = suspectedPath;
            }
        }
    }

    private static bool IsMissingOrRootPath(string path)
    {
        // Empty or whitespace, "root" in any case, and the exact strings "#", "$" and "/" all
        // count as root-like.
        return string.IsNullOrWhiteSpace(path)
               || path.Equals("root", StringComparison.OrdinalIgnoreCase)
               || path.Equals("#", StringComparison.Ordinal)
               || path.Equals("$", StringComparison.Ordinal)
               || path.Equals("/", StringComparison.Ordinal);
    }

    private static bool IsDateFormatMessage(string message)
    {
        // The last check makes any message containing the word "format" count as a date-format
        // error, whatever its subject.
        return message.Contains("Expected an ascii digit", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Expected an ASCII digit", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Failed to parse", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Failure to parse", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Failure to pase", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Input string was not in a correct format", StringComparison.OrdinalIgnoreCase)
               || message.Contains("format", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the input unchanged if normalization throws, so the display still has text to show.
    /// </summary>
    private static string NormalizeJsonForLines(string json)
    {
        try
        {
            return JsonValidationHelper.NormalizeJson(json);
        }
        catch
        {
            return json;
        }
    }

    private void UpdateValidationStatus(SchemaValidationResult result)
    {
        // The valid-result guidance depends on whether a pending left exists and what its source
        // is; the invalid-result guidance uses the error count, which is 0 when Errors is null.
        if (result.IsValid)
        {
            var pendingWorkflowTarget = !string.IsNullOrWhiteSpace(_pendingLeftJson) || !string.IsNullOrWhiteSpace(_pendingLeftPath)
                ? ToWorkflowTarget(_pendingLeftSource)
                : PendingWorkflowTarget.None;
            SetGeneralStatus(WorkflowGuidance.AfterValidationValid(pendingWorkflowTarget));
            return;
        }

        var count = result.Errors?.Count ?? 0;
        SetGeneralStatus(WorkflowGuidance.AfterValidationErrors(count));
    }

    private void UpdatePendingLeftState()
    {
        if (_validationPanel == null) return;
        // Pending state exists when either the pending JSON or the pending path is set.
        var hasPendingLeft = !string.IsNullOrWhiteSpace(_pendingLeftJson) || !string.IsNullOrWhiteSpace(_pendingLeftPath);

        _validationPanel.SetPendingState(hasPendingLeft, _pendingLeftIsValid, _pendingLeftPath);

        if (validationSaveMenuItem != null)
        {
            validationEditMenuItem.Enabled = CanCurrentUser(ResolveEditPermissionForActiveResume());
            // Save also needs a pending path, while Save As needs only save permission and valid
            // pending data.
            validationSaveMenuItem.Enabled = CanCurrentUser(ResolveSavePermissionForActiveResume()) && hasPendingLeft && _pendingLeftIsValid && !string.IsNullOrWhiteSpace(_pendingLeftPath);
            validationSaveAsMenuItem.Enabled = CanCurrentUser(ResolveSavePermissionForActiveResume()) && hasPendingLeft && _pendingLeftIsValid;
        }

        // The customize-tab selection is scheduled on every call while _selectCustomizeAfterLoad
        // is set.
        if (_selectCustomizeAfterLoad)
        {
            ScheduleCustomizeTabSelection();
        }
    }

    /// <summary>
    /// Every source other than AICustomizer maps to the Customizer target.
    /// </summary>
    private static PendingWorkflowTarget ToWorkflowTarget(PendingLeftSource source)
    {
        return source == PendingLeftSource.AICustomizer
            ? PendingWorkflowTarget.AiCustomizer
            : PendingWorkflowTarget.Customizer;
    }

    private CustomizePanel? ResolvePendingLeftTargetPanel()
    {
        // Makes sure the customize panel exists before it is returned.
        EnsureCustomizePanel();
        return _customizePanel;
    }

    private void ApplyLeftRootToPendingSource(TreeNode treeRoot)
    {
        var targetPanel = ResolvePendingLeftTargetPanel();
        if (targetPanel == null)
            return;

        targetPanel.SetLeftRoot(treeRoot);

        // Only the Customize source runs TryAutoAddBasics after the left root is replaced.
        if (_pendingLeftSource == PendingLeftSource.Customize)
        {
            TryAutoAddBasics();
        }
    }

    /// <summary>
    /// Takes the pending JSON, or else the left tree, and validates it again. An invalid result
    /// updates the display and state and returns. A valid one passes the permission and conflict
    /// checks, is written, becomes the new left source path, and the pending fields are reset with
    /// the source returned to Customize.
    /// </summary>
    private void SavePendingLeftJson(bool showMessage)
    {
        if (string.IsNullOrWhiteSpace(_pendingLeftPath)) return;

        string? json;
        if (!string.IsNullOrWhiteSpace(_pendingLeftJson))
        {
            json = _pendingLeftJson;
        }
        else if (_customizePanel != null && _customizePanel.LeftTree.Nodes.Count > 0)
        {
            json = ConvertTreeViewChildrenForFile(_customizePanel.LeftTree);
        }
        else
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(json)) return;

        var result = ValidateJsonPayload(json);
        if (!result.IsValid)
        {
            var normalized = NormalizeJsonForLines(json);
            if (_validationPanel != null)
            {
                DisplayValidationResultWithOptionalAi(normalized, result);
            }
            UpdateValidationStatus(result);
            _pendingLeftIsValid = false;
            UpdatePendingLeftState();

            // Keep the auto-saved file aligned with the latest revalidation attempt.
            if (!showMessage && !string.IsNullOrWhiteSpace(_pendingLeftJson))
            {
                TryWritePendingLeftJson(_pendingLeftPath!, _pendingLeftJson!);
            }

            if (showMessage)
            {
                MessageBox.Show(Localizer.Get("Validation_SaveInvalid"), Localizer.Get("Validation_SaveCaption"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }

        try
        {
            // Missing save permission or a reported conflict ends the save and leaves the pending
            // state as it is.
            if (!CanCurrentUser(ResolveSavePermissionForActiveResume()))
                return;

            if (TryHandleLeftSourceConcurrencyConflict(_pendingLeftPath, showMessage))
                return;

            var pendingWorkflowTarget = ToWorkflowTarget(_pendingLeftSource);
            File.WriteAllText(_pendingLeftPath, json, new UTF8Encoding(false));
            _leftSourcePath = _pendingLeftPath;
            CaptureLeftSourceSnapshot(_leftSourcePath);
            TryWriteAuditEvent(
                "validation_json_saved",
                "File",
                _leftSourcePath,
                $"Validated JSON was saved from source '{_pendingLeftSource}'.");

            _pendingLeftJson = null;
            _pendingLeftPath = null;
            _pendingLeftIsValid = false;
            _pendingLeftSource = PendingLeftSource.Customize;
            UpdatePendingLeftState();

            if (showMessage)
            {
                MessageBox.Show(Localizer.Get("Validation_SavedCorrected"), Localizer.Get("Validation_SaveCaption"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                SetGeneralStatus(Localizer.Get("Validation_AutoSaved"), 3);
            }

            // The guidance status is set after the saved status, so it follows that message.
            SetGeneralStatus(WorkflowGuidance.AfterValidationSaved(pendingWorkflowTarget));
        }
        catch (Exception ex)
        {
            // Failures during an auto-save are caught without any message; only a user-requested
            // save reports them.
            if (showMessage)
            {
                MessageBox.Show(string.Format(Localizer.Get("Validation_SaveFailed"), ex.Message), Localizer.Get("Validation_SaveCaption"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
