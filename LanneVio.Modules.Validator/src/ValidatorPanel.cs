/*
 * Shows the outcome of a schema validation as a summary label, an optional pending-file notice and
 * a four-column list of errors, and lets the user jump to or copy errors. The summary is rebuilt
 * by ApplySummaryText from three pieces of state: a base text, local guidance built from the
 * result's suggestions, and an AI insight set separately. ShowResult and ShowInfo clear the latter
 * two before setting the base. Activating a row raises PathSelected with the raw error path kept
 * in the row's Tag, and a static target setting shared by all panels records which side is
 * validated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LanneVio.Shared;
using LanneVio.Validator;

namespace LanneVio.Modules.Validator;

/// <summary>
/// MasterData and AICustomizedCV carry the same values as Left and Right, so each alias compares
/// equal to its side.
/// </summary>
public enum ValidatorTarget
{
    Right,
    Left,
    MasterData = Left,
    AICustomizedCV = Right
}

public sealed class ValidatorPanel : UserControl
{
    private readonly Label _summaryLabel;
    private readonly Label _pendingLabel;
    private readonly ListView _list;
    /// <summary>
    /// Base line of the summary; _localGuidance and _aiInsight are appended under it when set.
    /// </summary>
    private string _summaryBaseText;
    private string? _localGuidance;
    private string? _aiInsight;

    /// <summary>
    /// These indices match the column order in the constructor and the sub-items added in
    /// ShowResult; index 0 is the item's own text, the line column.
    /// </summary>
    private const int _lineColumnIndex = 0;
    private const int _pathColumnIndex = 1;
    private const int _messageColumnIndex = 2;
    private const int _suggestionColumnIndex = 3;

    public event EventHandler<string>? PathSelected;

    public ValidatorPanel()
    {
        var root = new TableLayoutPanel
        {
            ColumnCount = 1,
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(8, 8, 8, 4)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _summaryLabel = new Label
        {
            AutoSize = true,
            Text = Localizer.Get("Validation_SummaryNotRun")
        };
        // Stored so that a later ApplySummaryText keeps the not-run text.
        _summaryBaseText = _summaryLabel.Text;
        root.Controls.Add(_summaryLabel, 0, 0);

        _pendingLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(8, 2, 8, 6),
            Visible = false
        };

        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true
        };
        _list.Columns.Add(Localizer.Get("Validation_ColumnLine"), 60);
        _list.Columns.Add(Localizer.Get("Validation_ColumnPath"), 240);
        _list.Columns.Add(Localizer.Get("Validation_ColumnMessage"), 640);
        _list.Columns.Add(Localizer.Get("Validation_ColumnSuggestion"), 360);
        _list.ItemActivate += (_, _) => RaisePathSelected();

        // Docking runs from the last-added control: root docks at the top first, the pending label
        // below it, and the list fills the rest.
        Controls.Add(_list);
        Controls.Add(_pendingLabel);
        Controls.Add(root);
    }

    /// <summary>
    /// Static, so a single setting is shared by every panel; it starts on Left, which is also
    /// MasterData.
    /// </summary>
    private static ValidatorTarget _selectedTarget = ValidatorTarget.Left;

    public static ValidatorTarget SelectedTarget => _selectedTarget;

    public static void SetTarget(ValidatorTarget target)
    {
        _selectedTarget = target;
    }

    /// <summary>
    /// With nothing pending only the base text returns to not-run and the notice is hidden; rows,
    /// guidance and AI insight stay. Otherwise the notice shows the valid or invalid text, with
    /// file info inserted only for a non-blank path.
    /// </summary>
    public void SetPendingState(bool hasPending, bool isValid, string? path)
    {
        if (!hasPending)
        {
            _summaryBaseText = Localizer.Get("Validation_SummaryNotRun");
            ApplySummaryText();
        }
        _pendingLabel.Visible = hasPending;
        if (!hasPending) return;
        var fileInfo = string.IsNullOrWhiteSpace(path) ? string.Empty : string.Format(Localizer.Get("Validation_FileInfo"), path);
        _pendingLabel.Text = isValid
            ? string.Format(Localizer.Get("Validation_PendingValid"), fileInfo)
            : string.Format(Localizer.Get("Validation_PendingInvalid"), fileInfo);
    }

    /// <summary>
    /// The resolver receives the raw error path, blank or not, and a null from it leaves the line
    /// cell empty. A valid result clears the rows and returns before any error or suggestion
    /// handling.
    /// </summary>
    public void ShowResult(SchemaValidationResult result, Func<string, int?>? lineResolver = null)
    {
        _list.Items.Clear();
        _localGuidance = null;
        _aiInsight = null;

        if (result.IsValid)
        {
            _summaryBaseText = Localizer.Get("Validation_SummaryNoErrors");
            ApplySummaryText();
            return;
        }

        // A null Errors list is treated as empty.
        foreach (var err in result.Errors ?? new List<UnifiedValidationError>())
        {
            // Blank paths show a placeholder in the path column, but the Tag keeps the raw path so
            // RaisePathSelected ignores them.
            var path = string.IsNullOrWhiteSpace(err.Path) ? Localizer.Get("Validation_NoPath") : err.Path;
            var line = lineResolver?.Invoke(err.Path);
            var item = new ListViewItem(line?.ToString() ?? string.Empty);
            item.SubItems.Add(path); // Sti
            item.SubItems.Add(err.Message);
            item.SubItems.Add(err.Suggestion ?? string.Empty);
            item.Tag = err.Path;
            _list.Items.Add(item);
        }

        _summaryBaseText = Localizer.Get("Validation_SummaryErrorsFound");
        // Set before ApplySummaryText so the guidance appears under the errors-found line.
        _localGuidance = BuildSuggestionSummary(result);
        ApplySummaryText();
    }

    public void ShowInfo(string message)
    {
        _list.Items.Clear();
        _summaryBaseText = message;
        _localGuidance = null;
        _aiInsight = null;
        ApplySummaryText();
    }

    /// <summary>
    /// Replaces any earlier insight, and blank text removes it; the base text and guidance are
    /// kept.
    /// </summary>
    public void ShowAiInsight(string insight)
    {
        _aiInsight = string.IsNullOrWhiteSpace(insight) ? null : insight.Trim();
        ApplySummaryText();
    }

    /// <summary>
    /// Copies the selected rows, or every row when none is selected, one line each: message,
    /// optional line prefix, path and, when present, the suggestion, in localized formats. An empty
    /// list copies nothing, and clipboard exceptions are swallowed.
    /// </summary>
    public void CopyErrors()
    {
        var items = _list.SelectedItems.Count > 0
            ? _list.SelectedItems.Cast<ListViewItem>()
            : _list.Items.Cast<ListViewItem>();

        var snippet = string.Join(Environment.NewLine,
            items.Select(item =>
            {
                // The count checks cover rows with fewer sub-items than columns.
                var line = item.SubItems.Count > _lineColumnIndex ? item.SubItems[_lineColumnIndex].Text : string.Empty;
                var path = item.SubItems.Count > _pathColumnIndex ? item.SubItems[_pathColumnIndex].Text : string.Empty;
                var msg = item.SubItems.Count > _messageColumnIndex ? item.SubItems[_messageColumnIndex].Text : string.Empty;
                var suggestion = item.SubItems.Count > _suggestionColumnIndex ? item.SubItems[_suggestionColumnIndex].Text : string.Empty;
                var linePrefix = string.IsNullOrWhiteSpace(line) ? string.Empty : string.Format(Localizer.Get("Validation_CopyLinePrefix"), line);
                if (!string.IsNullOrWhiteSpace(suggestion))
                {
                    var fmt = Localizer.Get("Validation_CopyLineWithSuggestionFormat", "{0}{1} ({2}) Forslag: {3}");
                    return string.Format(fmt, msg, linePrefix, path, suggestion);
                }

                return string.Format(Localizer.Get("Validation_CopyLineFormat"), msg, linePrefix, path);
            }));

        if (string.IsNullOrWhiteSpace(snippet)) return;
        try
        {
            Clipboard.SetText(snippet);
        }
        catch
        {
            // clipboard kan fejle, når forbindelsen er ikke-Interaktiv
        }
    }

    /// <summary>
    /// Only the first selected row is used, and a row with a blank path raises nothing.
    /// </summary>
    private void RaisePathSelected()
    {
        if (_list.SelectedItems.Count == 0) return;
        var tag = _list.SelectedItems[0].Tag as string;
        if (string.IsNullOrWhiteSpace(tag)) return;
        PathSelected?.Invoke(this, tag);
    }

    public string? SelectedErrorPath => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as string : null;
    public bool HasSelectedError => _list.SelectedItems.Count > 0;

    private void ApplySummaryText()
    {
        var parts = new List<string> { _summaryBaseText };
        if (!string.IsNullOrWhiteSpace(_localGuidance))
        {
            parts.Add(_localGuidance!);
        }

        if (!string.IsNullOrWhiteSpace(_aiInsight))
        {
            parts.Add(_aiInsight!);
        }

        // Blank parts, a blank base text included, are dropped so no empty lines appear.
        _summaryLabel.Text = string.Join(Environment.NewLine, parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Numbers the suggestions returned for the argument 3 from 1, e.g. "Forslag 1: ..." with the
    /// fallback format; with none it returns null so no guidance line is added.
    /// </summary>
    private static string? BuildSuggestionSummary(SchemaValidationResult result)
    {
        var suggestions = result.GetSuggestions(3);
        if (suggestions.Count == 0)
        {
            return null;
        }

        return string.Join(Environment.NewLine,
            suggestions.Select((suggestion, index) => string.Format(Localizer.Get("Validation_LocalSuggestionFormat", "Forslag {0}: {1}"), index + 1, suggestion)));
    }
}
