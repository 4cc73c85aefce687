/*
 * A modal property-grid form for the settings: ApplyState keeps the given state as the original
 * and puts a copy made with a `with` expression into the grid, and CaptureState returns that
 * edited copy merged with values from the original. The caller calls ApplyState before showing the
 * dialog and CaptureState after it closes with OK. Without ApplyState the grid shows nothing and
 * CaptureState gives a default state.
 */
using LanneVio.Shared;

namespace LanneVio;

/// <summary>
/// View ▸ Settings: edits a copy of the settings state in a property grid. Without the AI
/// licence the AI values are kept as they were.
/// </summary>
internal sealed class SettingsDialog : Form
{
    private readonly bool _aiFeatureLicensed;
    private readonly PropertyGrid _grid;
    private MainFormSettingsState _original = new();
    private MainFormSettingsState _state = new();

    public SettingsDialog(bool aiFeatureLicensed)
    {
        _aiFeatureLicensed = aiFeatureLicensed;
        Text = Localizer.Get("Dialog_Settings_Title");
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ClientSize = new Size(560, 520);

        _grid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false, PropertySort = PropertySort.Alphabetical };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        var cancelButton = new Button { Text = Localizer.Get("Button_Cancel"), DialogResult = DialogResult.Cancel };
        var okButton = new Button { Text = Localizer.Get("Button_OK"), DialogResult = DialogResult.OK };
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(okButton);
        Controls.Add(_grid);
        Controls.Add(buttons);
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    public void ApplyState(MainFormSettingsState state)
    {
        // A null state becomes a fresh default, so the `with` expressions below never start from
        // null.
        _original = state ?? new MainFormSettingsState();
        // The grid edits only this copy, so _original keeps the values the dialog opened with. The
        // copy is shallow, so any reference-type member is shared by both.
        _state = _original with { };
        _grid.SelectedObject = _state;
    }

    /// <summary>
    /// The licence flag is the one the dialog was given, whatever the grid shows.
    /// </summary>
    public MainFormSettingsState CaptureState()
    {
        if (_aiFeatureLicensed)
        {
            return _state with { AiFeatureLicensed = _original.AiFeatureLicensed };
        }

        // Without the licence every AI field is taken back from _original, so anything typed into
        // those grid rows is dropped.
        return _state with
        {
            AiFeatureLicensed = _original.AiFeatureLicensed,
            AiEnabled = _original.AiEnabled,
            AiProvider = _original.AiProvider,
            AiModel = _original.AiModel,
            AiMaxSelectedNodes = _original.AiMaxSelectedNodes,
            AiMinConfidencePercent = _original.AiMinConfidencePercent,
            AiEndpoint = _original.AiEndpoint,
            AiApiKey = _original.AiApiKey
        };
    }
}
