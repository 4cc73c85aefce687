/*
 * Saves the pending left-side JSON after validation, maps validation error paths to tree nodes and
 * to lines of the normalized JSON, requests an optional AI explanation of the errors, and adds,
 * removes and selects tab pages. A raw error path goes through ParseValidationPath into segments.
 * FindNodeByPath walks those segments through a TreeView, and TryFindJsonTokenStartOffset walks
 * them with a Utf8JsonReader to get a byte offset, which is then turned into a line number. Shared
 * state includes the pending-left fields, the _validationAiRequestId counter that discards stale
 * AI replies, and the _selectCustomizeAfterLoad flag read by both the post-load timer and the
 * SelectedIndexChanged hook. EnsureCustomizePanel creates the customize panel once and wires its
 * events once, each step behind its own guard.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using LanneVio.Abstractions;
using LanneVio.Modules.Customizer;
using LanneVio.Modules.Cognitive;
using LanneVio.SharedResources;
using LanneVio.Persistence;
using LanneVio.Licensing;
using LanneVio.MyApplication;
using LanneVio.Platform;
using LanneVio.Shared;
using LanneVio.Updater;
using Microsoft.Extensions.Logging;
using LanneVio.Importer;
using ProjectHelios.ClientSdk;
using LanneVio.Modules.AiCvManipulator;
using LanneVio.Modules.Validator;
using LanneVio.Validator;
using LanneVio.ViewerHost;
using Microsoft.Extensions.DependencyInjection;
namespace LanneVio;
public partial class MainForm : Form
{
    /// <summary>
    /// Uses the pending JSON if there is any, otherwise the left tree serialized by
    /// ConvertTreeViewChildrenForFile; with neither, it does nothing. Invalid JSON is shown in the
    /// validation panel and refused, and only valid JSON reaches the Save As dialog.
    /// </summary>
    private void SavePendingLeftJsonAs()
    {
        string jsonToSave;
        if (!string.IsNullOrWhiteSpace(_pendingLeftJson))
        {
            jsonToSave = _pendingLeftJson!;
        }
        else if (_customizePanel is not null && _customizePanel.LeftTree.Nodes.Count > 0)
        {
            jsonToSave = ConvertTreeViewChildrenForFile(_customizePanel.LeftTree);
        }
        else
        {
            return;
        }

        // The tree conversion can itself produce blank text, so the chosen text is checked again.
        if (string.IsNullOrWhiteSpace(jsonToSave))
        {
            return;
        }

        var validation = ValidateJsonPayload(jsonToSave);
        if (!validation.IsValid)
        {
            // The validation panel looks up line numbers in this normalized text, so the same
            // string is handed to DisplayValidationResultWithOptionalAi.
            var normalized = NormalizeJsonForLines(jsonToSave);
            if (_validationPanel is not null)
            {
                DisplayValidationResultWithOptionalAi(normalized, validation);
            }

            UpdateValidationStatus(validation);
            // The pending state is marked invalid before UpdatePendingLeftState so the UI shows
            // the failed check.
            _pendingLeftIsValid = false;
            UpdatePendingLeftState();
            var message = Localizer.Get("Validation_SaveInvalid");
            var caption = Localizer.Get("Validation_SaveCaption");
            System.Windows.Forms.MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The dialog suggests the last pending file's name and folder; with no pending path it
        // suggests masterdata.json and leaves the initial directory empty.
        using var dialog = new System.Windows.Forms.SaveFileDialog
        {
            Filter = ConstantStrings.constJsonResumeFilter,
            Title = Localizer.Get("Validation_SaveAsTitle"),
            FileName = string.IsNullOrWhiteSpace(_pendingLeftPath)
                ? "masterdata.json"
                : Path.GetFileName(_pendingLeftPath),
            InitialDirectory = string.IsNullOrWhiteSpace(_pendingLeftPath)
                ? string.Empty
                : Path.GetDirectoryName(_pendingLeftPath)
        };

        if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        try
        {
            // Overwriting the current left source file first runs the concurrency check, compared
            // without regard to case; if that check reports it handled a conflict, nothing is
            // written.
            if (string.Equals(dialog.FileName, _leftSourcePath, StringComparison.OrdinalIgnoreCase)
                && TryHandleLeftSourceConcurrencyConflict(dialog.FileName, showDialog: true))
            {
                return;
            }

            // The target is read before _pendingLeftSource is reset to Customize below, so the
            // status message reflects where the JSON came from.
            var workflowTarget = ToWorkflowTarget(_pendingLeftSource);
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(dialog.FileName, jsonToSave, new UTF8Encoding(false));
            _pendingLeftPath = dialog.FileName;
            _leftSourcePath = dialog.FileName;
            // The snapshot is taken after the write and after both path fields point at the new
            // file, so it records the file as saved.
            CaptureLeftSourceSnapshot(_leftSourcePath);
            // With the pending JSON cleared, a later save falls back to serializing the left tree.
            _pendingLeftJson = null;
            _pendingLeftIsValid = false;
            _pendingLeftSource = PendingLeftSource.Customize;
            UpdatePendingLeftState();
            System.Windows.Forms.MessageBox.Show(
                Localizer.Get("Validation_SavedCorrected"),
                Localizer.Get("Validation_SaveCaption"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            SetGeneralStatus(WorkflowGuidance.AfterValidationSaved(workflowTarget));
        }
        catch (Exception ex)
        {
            // If the conflict check or the write throws, the pending fields set after the write
            // are still unchanged.
            System.Windows.Forms.MessageBox.Show(
                string.Format(Localizer.Get("Validation_SaveFailed"), ex.Message),
                Localizer.Get("Validation_SaveCaption"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Walks a JsonNode tree: object steps use the segment as a property name, array steps need the
    /// segment to parse as an in-range index. On success, node is the target, parent is its
    /// container and lastSegment is its key or index text. With no segments, or only a leading
    /// "resume" (skipped regardless of case), node is the root and parent stays null. Example:
    /// ["resume","work","0"] on {"work":[{}]} gives node = the first element, parent = the array,
    /// lastSegment = "0".
    /// </summary>
    private static bool TryLocateNode(
        JsonNode? root,
        string[] segments,
        out JsonNode? node,
        out JsonNode? parent,
        out string? lastSegment)
    {
        node = root;
        parent = null;
        lastSegment = null;

        if (segments.Length == 0)
        {
            return true;
        }

        var startIndex = 0;
        if (segments[0].Equals("resume", StringComparison.OrdinalIgnoreCase)) startIndex = 1;

        for (var i = startIndex; i < segments.Length; i++)
        {
            var segment = segments[i];

            if (node is JsonObject obj)
            {
                // A property that is present but holds JSON null counts as missing.
                if (!obj.TryGetPropertyValue(segment, out var propertyNode) || propertyNode is null)
                {
                    return false;
                }

                parent = node;
                lastSegment = segment;
                node = propertyNode;
                continue;
            }

            if (node is JsonArray array)
            {
                if (!int.TryParse(segment, out var index))
                {
                    return false;
                }

                if (index < 0 || index >= array.Count)
                {
                    return false;
                }

                parent = node;
                lastSegment = segment;
                node = array[index];
                continue;
            }

            // A scalar value was reached while segments remain, so the path cannot continue.
            return false;
        }

        return true;
    }

    private void FocusPathInTree(string path)
    {
        if (_customizePanel is null)
        {
            return;
        }

        // The tree of whichever side was last validated is searched; any target other than Left
        // means the right tree.
        var tree = _lastValidationTarget == ValidatorTarget.Left ? _customizePanel.LeftTree : _customizePanel.RightTree;
        var node = FindNodeByPath(tree, path);
        if (node is null)
        {
            SetGeneralStatus(string.Format(CultureInfo.CurrentCulture, Localizer.Get("Msg_CouldNotLocateFormat"), path), StatusKind.Warning);
            return;
        }

        tree.SelectedNode = node;
        node.EnsureVisible();
        tree.Focus();
    }

    /// <summary>
    /// The search starts at the first root node only. The first segment is skipped when it equals
    /// that node's text or "resume". An all-digit segment always picks a child by position, and any
    /// other segment matches child text exactly or as a "name: " prefix. Example: "$.work[1].name"
    /// becomes ["work","1","name"], which selects the child "work", then its second child, then a
    /// child labelled "name" or "name: …".
    /// </summary>
    private static TreeNode? FindNodeByPath(TreeView tree, string path)
    {
        if (string.IsNullOrWhiteSpace(path) || tree.Nodes.Count == 0) return null;

        var segments = ParseValidationPath(path);
        if (segments.Length == 0) return null;

        var current = tree.Nodes[0];
        var start = 0;
        if (segments[0].Equals(current.Text, StringComparison.OrdinalIgnoreCase) || segments[0].Equals("resume", StringComparison.OrdinalIgnoreCase)) start = 1;

        for (var i = start; i < segments.Length; i++)
        {
            var segment = segments[i];
            if (int.TryParse(segment, out var idx))
            {
                if (idx < 0 || idx >= current.Nodes.Count) return null;
                current = current.Nodes[idx];
                continue;
            }

            // Match the exact node text, or the text before a colon
            TreeNode found = null;
            // The first matching child wins, so duplicate labels resolve to the earliest node.
            foreach (TreeNode node in current.Nodes)
            {
                if (node.Text.Equals(segment, StringComparison.OrdinalIgnoreCase) || 
                    node.Text.StartsWith(segment + ": ", StringComparison.OrdinalIgnoreCase))
                {
                    found = node;
                    break;
                }
            }

            if (found == null) return null;
            current = found;
        }

        return current;
    }

    /// <summary>
    /// Two path styles are accepted. Text starting with "#/" or "/" is treated as a JSON Pointer:
    /// it is split on '/', empty parts are dropped, and ~1 and ~0 are unescaped. Anything else is
    /// read as dot notation with an optional "$" prefix. Both "#/work/0/name" and "$.work[0].name"
    /// yield ["work","0","name"].
    /// </summary>
    private static string[] ParseValidationPath(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<string>();

        var normalized = raw.Trim();
        if (normalized.StartsWith("#/", StringComparison.Ordinal) || normalized.StartsWith('/'))
        {
            if (normalized.StartsWith("#/", StringComparison.Ordinal)) normalized = normalized[2..];
            else if (normalized.StartsWith('/')) normalized = normalized[1..];

            return normalized
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(UnescapeJsonPointer)
                .ToArray();
        }

        if (normalized.StartsWith('$'))
        {
            // "$." removes exactly two characters; any other "$" form strips every leading '$' and
            // '.'. For example, "$[0]" becomes "[0]", which SplitDotPath turns into "0".
            normalized = normalized.StartsWith("$.") ? normalized[2..] : normalized.TrimStart('$', '.');
        }

        return SplitDotPath(normalized).ToArray();
    }

    /// <summary>
    /// Each dot-separated token gives its property name (if not blank) and then at most one index.
    /// Only the first bracket is read, so "a[1][2]" yields "a" and "1". A non-numeric bracket is
    /// dropped, so "a[x]" yields only "a". Dots inside brackets or names still split the token.
    /// </summary>
    private static IEnumerable<string> SplitDotPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) yield break;

        var tokens = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            var trimmed = token.Trim();
            var bracketIndex = trimmed.IndexOf('[', StringComparison.Ordinal);
            if (bracketIndex < 0)
            {
                yield return trimmed;
                continue;
            }

            var prop = trimmed[..bracketIndex];
            if (!string.IsNullOrWhiteSpace(prop)) yield return prop;

            var idx = ExtractBracketIndex(trimmed[bracketIndex..]);
            if (idx.HasValue) yield return idx.Value.ToString();
        }
    }

    /// <summary>
    /// Returns null when a bracket is missing, the brackets are reversed, or the content is not an
    /// integer. A sign is accepted, so "[-1]" gives -1, which the later lookups reject as out of
    /// range.
    /// </summary>
    private static int? ExtractBracketIndex(string segment)
    {
        var start = segment.IndexOf('[', StringComparison.Ordinal);
        var end = segment.IndexOf(']', StringComparison.Ordinal);
        if (start < 0 || end <= start) return null;

        var value = segment[(start + 1)..end];
        return int.TryParse(value, out var idx) ? idx : null;
    }

    private static string UnescapeJsonPointer(string segment)
    {
        // ~1 is replaced before ~0, so "~01" becomes "~1" rather than "/", following the JSON
        // Pointer escaping order.
        return segment.Replace("~1", "/").Replace("~0", "~");
    }

    /// <summary>
    /// Returns the 1-based line on which the addressed value starts, or null. The text is encoded
    /// to UTF-8 because the reader reports byte offsets. Unlike the tree lookups, this walk skips
    /// no "resume" segment and matches property names case-sensitively. Example: for "{\n \"a\":
    /// {\n  \"b\": 1\n }\n}" and the path "/a/b", the value 1 follows two newlines, so the result
    /// is 3.
    /// </summary>
    private static int? FindLineForPath(string json, string path)
    {
        if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var segments = ParseValidationPath(path);
        if (segments.Length == 0)
        {
            return null;
        }

        var utf8Json = Encoding.UTF8.GetBytes(json);
        if (!TryFindJsonTokenStartOffset(utf8Json, segments, out var tokenStartOffset))
        {
            return null;
        }

        return GetLineNumberFromByteOffset(utf8Json, tokenStartOffset);
    }

    private static bool TryFindJsonTokenStartOffset(byte[] utf8Json, string[] pathSegments, out long tokenStartOffset)
    {
        tokenStartOffset = -1;
        // The whole document is in memory, so isFinalBlock is true; the first Read places the
        // reader on the root token that the recursion expects.
        var reader = new Utf8JsonReader(utf8Json, isFinalBlock: true, state: default);
        if (!reader.Read())
        {
            return false;
        }

        return TryFindJsonTokenStartOffset(ref reader, pathSegments, 0, out tokenStartOffset);
    }

    /// <summary>
    /// Recursive walk in which the reader always sits on the first token of the current value. Once
    /// every segment is consumed, TokenStartIndex is the answer. Objects are scanned property by
    /// property, and the value of a non-matching property is skipped; arrays are scanned element by
    /// element, counting as they go; a scalar with segments left fails.
    /// </summary>
    private static bool TryFindJsonTokenStartOffset(
        ref Utf8JsonReader reader,
        string[] pathSegments,
        int pathIndex,
        out long tokenStartOffset)
    {
        tokenStartOffset = -1;
        if (pathIndex >= pathSegments.Length)
        {
            tokenStartOffset = reader.TokenStartIndex;
            return true;
        }

        if (reader.TokenType == JsonTokenType.StartObject)
        {
            var segment = pathSegments[pathIndex];
            // NumberStyles.None accepts digits only, so an all-digit segment can never match an
            // object property, while "-1" or " 2" are treated as names.
            if (int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                return false;
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    break;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    continue;
                }

                var propertyName = reader.GetString();
                if (!reader.Read())
                {
                    return false;
                }

                if (string.Equals(propertyName, segment, StringComparison.Ordinal) &&
                    TryFindJsonTokenStartOffset(ref reader, pathSegments, pathIndex + 1, out tokenStartOffset))
                {
                    return true;
                }

                // For a value that did not lead to the target, Skip moves past it, nested
                // containers included, so the next Read reaches the next property name.
                reader.Skip();
            }

            return false;
        }

        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // An array segment must be plain digits; signs and spaces make the lookup fail.
            if (!int.TryParse(pathSegments[pathIndex], NumberStyles.None, CultureInfo.InvariantCulture, out var targetIndex)
                || targetIndex < 0)
            {
                return false;
            }

            var currentIndex = 0;
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    break;
                }

                // Every element is skipped as a whole before currentIndex is incremented, so the
                // count covers top-level elements only.
                if (currentIndex == targetIndex &&
                    TryFindJsonTokenStartOffset(ref reader, pathSegments, pathIndex + 1, out tokenStartOffset))
                {
                    return true;
                }

                reader.Skip();
                currentIndex++;
            }

            return false;
        }

        return false;
    }

    private static int? GetLineNumberFromByteOffset(ReadOnlySpan<byte> utf8Json, long byteOffset)
    {
        if (byteOffset < 0)
        {
            return null;
        }

        var line = 1;
        var maxIndex = Math.Min(utf8Json.Length, byteOffset);
        for (var i = 0L; i < maxIndex; i++)
        {
            if (utf8Json[(int)i] == (byte)'\n')
            {
                line++;
            }
        }

        return line;
    }

    private void validationRunMenuItem_Click(object? sender, EventArgs e)
    {
        RunValidation();
    }

    private void DisplayValidationResultWithOptionalAi(string normalizedJson, SchemaValidationResult result)
    {
        if (_validationPanel is null)
        {
            return;
        }

        // The error list appears at once, with a callback that maps each error path to a line of
        // normalizedJson; the AI request is started without awaiting, and its result arrives
        // later.
        _validationPanel.ShowResult(result, path => FindLineForPath(normalizedJson, path));
        _ = TryShowValidationAiInsightAsync(normalizedJson, result);
    }

    private async Task TryShowValidationAiInsightAsync(string normalizedJson, SchemaValidationResult result)
    {
        if (_validationPanel is null)
        {
            return;
        }

        // Each call takes a new id, and after the await a reply is shown only if no newer call has
        // started, so a slow earlier reply cannot overwrite a later one. The old insight is
        // cleared first, even when no request follows.
        var requestId = Interlocked.Increment(ref _validationAiRequestId);
        _validationPanel.ShowAiInsight(null);

        // Valid results, or results with no errors, leave the insight empty.
        if (result.IsValid || result.Errors is null || result.Errors.Count == 0)
        {
            return;
        }

        // The assistant is an optional service; without it, no insight is shown.
        var aiAssistant = _services.GetService<IAiRewriteAssistant>();
        if (aiAssistant is null)
        {
            return;
        }

        // Each error becomes one line of the form "- message [path]", with "(no path)" when the
        // path is blank, e.g. "- Required property missing [$.basics.name]".
        var errorDetails = string.Join(
            Environment.NewLine,
            result.Errors.Select(error =>
            {
                var path = string.IsNullOrWhiteSpace(error.Path) ? "(no path)" : error.Path;
                return $"- {error.Message} [{path}]";
            }));

        try
        {
            // ConfigureAwait(true) resumes on the captured UI context, so the panel can be updated
            // directly after the await.
            var aiResult = await aiAssistant.GenerateRewriteInsightAsync(errorDetails, normalizedJson, "ValidationAssistant")
                .ConfigureAwait(true);
            if (requestId != Volatile.Read(ref _validationAiRequestId))
            {
                return;
            }

            // On failure or empty content, a fallback notice is built from the assistant's error
            // message.
            if (!aiResult.Success || string.IsNullOrWhiteSpace(aiResult.Content))
            {
                _validationPanel.ShowAiInsight(AiOperationMessageFormatter.FormatFallbackNotice(aiResult.ErrorMessage));
                return;
            }

            _validationPanel.ShowAiInsight(aiResult.Content);
        }
        catch (Exception)
        {
            // Exceptions are absorbed, and the generic fallback notice is shown only if this
            // request is still the latest.
            if (requestId == Volatile.Read(ref _validationAiRequestId))
            {
                _validationPanel.ShowAiInsight(AiOperationMessageFormatter.FormatFallbackNotice(null));
            }
        }
    }

    private void validationEditMenuItem_Click(object? sender, EventArgs e)
    {
        // Opening the editor requires the edit permission that applies to the active resume.
        if (!RequirePermission(ResolveEditPermissionForActiveResume()))
        {
            return;
        }

        OpenJsonEditor();
    }

    private void validationEditSelectedMenuItem_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(ResolveEditPermissionForActiveResume()))
        {
            return;
        }

        if (_validationPanel is null || !_validationPanel.HasSelectedError)
        {
            System.Windows.Forms.MessageBox.Show(
                Localizer.Get("Validation_NoSelectedError"),
                Localizer.Get("Dialog_EditJson_Title"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        var selectedPath = _validationPanel.SelectedErrorPath;
        // Blank paths and the root-only forms "root" (any case), "#", "$" and "/" produce a
        // message instead of opening the editor at a location.
        if (string.IsNullOrWhiteSpace(selectedPath)
            || selectedPath.Equals("root", StringComparison.OrdinalIgnoreCase)
            || selectedPath.Equals("#", StringComparison.Ordinal)
            || selectedPath.Equals("$", StringComparison.Ordinal)
            || selectedPath.Equals("/", StringComparison.Ordinal))
        {
            System.Windows.Forms.MessageBox.Show(
                Localizer.Get("Validation_SelectedErrorNoPath"),
                Localizer.Get("Dialog_EditJson_Title"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        OpenJsonEditor(selectedPath);
    }

    private void validationCopyMenuItem_Click(object? sender, EventArgs e)
    {
        _validationPanel?.CopyErrors();
    }

    private void validationSaveMenuItem_Click(object? sender, EventArgs e)
    {
        // Save and Save As both require the save permission for the active resume.
        if (!RequirePermission(ResolveSavePermissionForActiveResume()))
        {
            return;
        }

        SavePendingLeftJson(showMessage: true);
    }

    private void validationSaveAsMenuItem_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(ResolveSavePermissionForActiveResume()))
        {
            return;
        }

        SavePendingLeftJsonAs();
    }

    private void OpenValidationTab()
    {
        // The tab is created on demand, and the menu visibility is refreshed even if no tab page
        // results.
        EnsureValidationTab();
        if (_validationTabPage is not null)
        {
            tabControl1.SelectedTab = _validationTabPage;
        }

        UpdateModuleMenuVisibility();
    }

    private void OpenCustomizeTab()
    {
        EnsureCustomizePanel();
        // The customize tab is selected only while tabPage1 is still in the control, because
        // SetupTabPage can remove pages.
        if (tabControl1 is not null && tabControl1.TabPages.Contains(tabPage1))
        {
            tabControl1.SelectedTab = tabPage1;
        }

        UpdateModuleMenuVisibility();
    }

    /// <summary>
    /// Selection is set through SelectedTab, then SelectedIndex, then SelectTab, and the page is
    /// then brought to the front; if tabPage1 is not in the control, nothing happens.
    /// </summary>
    private void ForceCustomizeTab()
    {
        EnsureCustomizePanel();
        if (tabControl1 is null || !tabControl1.TabPages.Contains(tabPage1))
        {
            return;
        }

        tabControl1.SelectedTab = tabPage1;
        tabControl1.SelectedIndex = tabControl1.TabPages.IndexOf(tabPage1);
        tabControl1.SelectTab(tabPage1);
        tabPage1.BringToFront();
        UpdateModuleMenuVisibility();
    }

    /// <summary>
    /// Attached once, guarded by _postLoadTabSelectWired. While _selectCustomizeAfterLoad is set
    /// and nothing is pending, the first change to any tab other than tabPage1 is redirected to
    /// tabPage1, and later changes are left alone.
    /// </summary>
    private void EnsurePostLoadTabSelectionHook()
    {
        if (_postLoadTabSelectWired || tabControl1 is null)
        {
            return;
        }

        tabControl1.SelectedIndexChanged += (_, __) =>
        {
            if (!_selectCustomizeAfterLoad)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(_pendingLeftJson) || !string.IsNullOrWhiteSpace(_pendingLeftPath))
            {
                return;
            }

            if (!ReferenceEquals(tabControl1.SelectedTab, tabPage1))
            {
                // The flag is cleared before SelectedTab is set, because setting it raises
                // SelectedIndexChanged again, and that nested call must return early.
                _selectCustomizeAfterLoad = false;
                tabControl1.SelectedTab = tabPage1;
                UpdateModuleMenuVisibility();
            }
        };

        _postLoadTabSelectWired = true;
    }

    private void SelectCustomizeAfterLoadIfNeeded()
    {
        if (!_selectCustomizeAfterLoad)
        {
            return;
        }

        // Pending JSON or a pending path leaves the flag set and the current tab unchanged.
        if (!string.IsNullOrWhiteSpace(_pendingLeftJson) || !string.IsNullOrWhiteSpace(_pendingLeftPath))
        {
            return;
        }

        _selectCustomizeAfterLoad = false;
        ForceCustomizeTab();
    }

    private void ScheduleCustomizeTabSelection()
    {
        // The timer is created once, with a 50 ms interval.
        _postLoadTabSelectTimer ??= new System.Windows.Forms.Timer
        {
            Interval = 50
        };

        // Stopping and re-adding the handler restarts the countdown and keeps exactly one handler,
        // so several calls within 50 ms produce a single tick.
        _postLoadTabSelectTimer.Stop();
        _postLoadTabSelectTimer.Tick -= PostLoadTabSelectTimer_Tick;
        _postLoadTabSelectTimer.Tick += PostLoadTabSelectTimer_Tick;
        _postLoadTabSelectTimer.Start();
    }

    private void PostLoadTabSelectTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping on the first tick makes the timer one-shot.
        _postLoadTabSelectTimer?.Stop();
        SelectCustomizeAfterLoadIfNeeded();
    }

    private bool SetupTabPage(EnumAppModules module, System.Windows.Forms.TabPage page, Action onEnable, Action? onDisable = null, bool requirePaidLicense = false, bool additionalVisibilityCondition = true)
    {
        // A page is enabled when the license includes the module by its enum name, when a paid
        // license is required and the license is not a trial, and when the extra condition holds.
        // For example, requirePaidLicense true with a trial license gives false. An enabled page
        // is added if missing and then onEnable runs; a disabled page runs onDisable and is then
        // removed. A re-added page goes to the end of the tab list.
        var enabled = (_license.IsModuleIncluded(module.ToString())
                       && (!requirePaidLicense || !_license.IsTrial)) && additionalVisibilityCondition;

        if (enabled)
        {
            if (!tabControl1.TabPages.Contains(page))
            {
                tabControl1.TabPages.Add(page);
            }

            onEnable();
            return enabled;
        }

        onDisable?.Invoke();
        if (tabControl1.TabPages.Contains(page))
        {
            tabControl1.TabPages.Remove(page);
        }

        return enabled;
    }

    private void EnsureCustomizePanel()
    {
        // Creation and event wiring have separate guards, so a panel that already exists can still
        // be wired once. When config or settings are missing, MaxAiSelections falls back to 5 and
        // MinAiConfidencePercent falls back to 60; trial mode caps level-1 nodes at 3.
        if (_customizePanel == null)
        {
            _customizePanel = _services.GetRequiredService<CustomizePanel>();
            _customizePanel.Dock = DockStyle.Fill;
            _customizePanel.LabelLeft.Text = Localizer.Get("Label_Sourcedata", _customizePanel.LabelLeft.Text);
            _customizePanel.LabelRight.Text = Localizer.Get("Label_TailoredResume", _customizePanel.LabelRight.Text);
            _customizePanel.DnDAllowedLevels = _allowedLevels;
            _customizePanel.DnDAllowedLevelsInBasics = _allowedLevelsInBasicSection;
            _customizePanel.AllowedContextMenuLevels = _allowedContextMenuLevels;
            _customizePanel.IsTrialMode = _license.IsTrial;
            _customizePanel.MaxLevel1NodesInTrial = 3;
            _customizePanel.MaxAiSelections = _config?.Settings?.AiCustomizeMaxSelectedNodes ?? 5;
            _customizePanel.MinAiConfidencePercent = _config?.Settings?.AiCustomizeMinConfidencePercent ?? 60;
            _customizePanel.AiControlsVisible = IsAiFeatureVisible();

            _customizePanel.TrialLimitReached += (_, __) =>
            {
                ShowUpgradeToFullVersionDialog();
            };
        }

        if (_customizePanelWired)
        {
            return;
        }

        // The handlers read the _customizePanel field when they run, not when they are attached.
        _customizePanel.LeftAddToCustomCv += (_, e) =>
        {
            if (e.Node is null)
            {
                return;
            }

            _customizePanel.AddToRightTree(e.Node);
            UpdateRightSideDerivedUi();
        };

        _customizePanel.RightRemoveWithUi += (_, _) =>
        {
            if (_customizePanel.RightTree.SelectedNode is null)
            {
                return;
            }

            RemoveSelectedNodeWithConfirmation(_customizePanel.RightTree, indicateNotSaved: true);
            UpdateRightSideDerivedUi();
        };

        _customizePanel.RightTreeChanged += (_, _) =>
        {
            _customizePanel.HandleRightTreeChanged();
            // The file is marked unsaved before the derived UI refreshes, so the label shows the
            // new state.
            SetFileNotSaved(true);
            UpdateRightSideDerivedUi();
        };

        _customizePanel.LeftTreeChanged += (_, _) =>
        {
            UpdateLeftSideDerivedUi();
        };

        // The designer's Collapse and Remove items make the tailored tree's context menu.
        _customizePanel.RightTree.ContextMenuStrip = new ContextMenuStrip(components);
        // The designer menu items are reused here rather than created anew.
        _customizePanel.RightTree.ContextMenuStrip.Items.AddRange(new ToolStripItem[] { toolStripMenuItem2, toolStripMenuItem3 });

        _customizePanelWired = true;
    }

    private static void ShowUpgradeToFullVersionDialog()
    {
        var message = Localizer.Get("Msg_TrialUpgradePrompt");
        var caption = Localizer.Get("Caption_TrialLimit");
        // Answering Yes opens the license page through shell execution; if launching fails, the
        // error message is shown instead.
        var choice = System.Windows.Forms.MessageBox.Show(message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (choice == DialogResult.Yes)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://license.example/#lisens",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    string.Format(Localizer.Get("Msg_OpenHomepageFailed"), ex.Message),
                    Localizer.Get("Caption_Error"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }

    private void SetFileNotSaved(bool value)
    {
        // Setting the flag and refreshing the label together keeps the label in step with the
        // flag.
        _fileNotSaved = value;
        UpdateFileNotSavedLabel();
    }

    private void UpdateLeftSideDerivedUi()
    {
        if (_customizePanel is null)
        {
            return;
        }

        // The left viewer menu item is enabled only while the source tree has nodes.
        visINettleserToolStripMenuItem.Enabled = _customizePanel.LeftTree.Nodes.Count > 0;
        UpdateFileNotSavedLabel();
    }

    private void UpdateRightSideDerivedUi()
    {
        if (_customizePanel is null)
        {
            return;
        }

        // The right viewer menu item is enabled only while the tailored tree has nodes.
        visIViewerToolStripMenuItem.Enabled = _customizePanel.RightTree.Nodes.Count > 0;
        UpdateFileNotSavedLabel();
    }
}
