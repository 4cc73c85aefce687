/*
 * Shows a review window where the user edits extracted resume JSON beside a read-only listing of
 * its source blocks, with tabs for low-confidence fields, unused source blocks and differences
 * from a baseline. Each edit to the JSON reruns RefreshAnalysis, which clears the three lists and
 * the coverage line and refills them from ImportedResumeReviewAnalyzer. Without diagnostics the
 * lists stay empty and the coverage line blank. Closing with OK is blocked in OnFormClosing until
 * ImportedResumeReviewPolicy accepts the draft, and ResumeJson then returns the edited text.
 */
using LanneVio.Abstractions;
using LanneVio.Shared;

namespace LanneVio;

/// <summary>Lets the user review and edit imported resume JSON next to the source blocks it was extracted from.</summary>
internal sealed class ImportedResumeReviewDialog : Form
{
  /// <summary>
  /// When null, RefreshAnalysis skips analysis entirely and only blanks the coverage line.
  /// </summary>
  private readonly ResumeImportDiagnostics? _diagnostics;
  /// <summary>
  /// Passed through to the analyzer; its HasBaseline result decides whether the no-baseline note is
  /// appended to the coverage line.
  /// </summary>
  private readonly string? _baselineJson;
  private readonly RichTextBox _sourceViewer;
  private readonly RichTextBox _editor;
  private readonly ListView _lowConfidenceList;
  private readonly ListView _unusedList;
  private readonly ListView _differencesList;
  private readonly TabControl _tabs;
  private readonly Label _instructionLabel;
  private readonly Label _coverageLabel;
  private readonly Button _continueButton;
  private readonly Button _cancelButton;
  /// <summary>
  /// Filled only when an OK close is refused, with a localized reason from the draft validation.
  /// </summary>
  private readonly Label _errorLabel;

  /// <summary>
  /// Opens the dialog with no diagnostics and no baseline, so only editing and OK validation take
  /// effect.
  /// </summary>
  public ImportedResumeReviewDialog(string resumeJson)
      : this(resumeJson, diagnostics: null, baselineJson: null)
  {
  }

  public ImportedResumeReviewDialog(string resumeJson, ResumeImportDiagnostics? diagnostics, string? baselineJson)
  {
    _diagnostics = diagnostics;
    _baselineJson = baselineJson;
    Text = Localizer.Get("Import_Review_Title");
    StartPosition = FormStartPosition.CenterParent;
    MinimumSize = new Size(900, 650);
    Size = new Size(1180, 820);
    ShowInTaskbar = false;

    _instructionLabel = new Label
    {
      AutoSize = true,
      Dock = DockStyle.Top,
      Padding = new Padding(0, 0, 0, 6),
      Text = Localizer.Get("Import_Review_Instructions")
    };
    _coverageLabel = new Label
    {
      AutoSize = true,
      Dock = DockStyle.Top,
      Padding = new Padding(0, 0, 0, 8)
    };

    _sourceViewer = CreateTextBox(readOnly: true);
    _sourceViewer.Text = FormatSource(diagnostics);
    _editor = CreateTextBox(readOnly: false);
    // A null input becomes an empty editor, so the handler and validation never see null text.
    _editor.Text = resumeJson ?? string.Empty;
    // The handler is attached after the initial text is set, so that assignment does not refresh
    // before the lists exist; the first refresh runs at the end of the constructor.
    _editor.TextChanged += (_, _) => RefreshAnalysis();

    var sourceGroup = new GroupBox { Dock = DockStyle.Fill, Text = Localizer.Get("Import_Review_Source") };
    sourceGroup.Controls.Add(_sourceViewer);
    var jsonGroup = new GroupBox { Dock = DockStyle.Fill, Text = Localizer.Get("Import_Review_Result") };
    jsonGroup.Controls.Add(_editor);
    var splitTop = new SplitContainer
    {
      Dock = DockStyle.Fill,
      Orientation = Orientation.Vertical,
      SplitterDistance = 470
    };
    splitTop.Panel1.Controls.Add(sourceGroup);
    splitTop.Panel2.Controls.Add(jsonGroup);

    _lowConfidenceList = CreateListView([
      (L("Import_Review_Column_Field"), 210),
      (L("Import_Review_Column_Value"), 260),
      (L("Import_Review_Column_Confidence"), 90),
      (L("Import_Review_Column_Rule"), 220),
      (L("Import_Review_Column_Source"), 220)
    ]);
    _unusedList = CreateListView([
      (L("Import_Review_Column_Source"), 220),
      (L("Import_Review_Column_Value"), 720)
    ]);
    _differencesList = CreateListView([
      (L("Import_Review_Column_Field"), 240),
      (L("Import_Review_Column_Status"), 110),
      (L("Import_Review_Column_Previous"), 300),
      (L("Import_Review_Column_Current"), 300)
    ]);

    _tabs = new TabControl { Dock = DockStyle.Fill };
    _tabs.TabPages.Add(CreateTab(L("Import_Review_LowConfidence"), _lowConfidenceList));
    _tabs.TabPages.Add(CreateTab(L("Import_Review_UnusedText"), _unusedList));
    _tabs.TabPages.Add(CreateTab(L("Import_Review_Differences"), _differencesList));

    var splitBottom = new SplitContainer
    {
      Dock = DockStyle.Fill,
      Orientation = Orientation.Horizontal,
      SplitterDistance = 430
    };
    splitBottom.Panel1.Controls.Add(splitTop);
    splitBottom.Panel2.Controls.Add(_tabs);

    _errorLabel = new Label
    {
      AutoEllipsis = true,
      Dock = DockStyle.Fill,
      ForeColor = Color.Firebrick,
      TextAlign = ContentAlignment.MiddleLeft
    };
    _continueButton = new Button { AutoSize = true, DialogResult = DialogResult.OK, Text = Localizer.Get("Import_Review_Continue") };
    _cancelButton = new Button { AutoSize = true, DialogResult = DialogResult.Cancel, Text = Localizer.Get("Button_Cancel") };
    var buttons = new FlowLayoutPanel
    {
      AutoSize = true,
      Dock = DockStyle.Fill,
      FlowDirection = FlowDirection.RightToLeft,
      WrapContents = false
    };
    buttons.Controls.Add(_cancelButton);
    buttons.Controls.Add(_continueButton);
    var bottomRow = new TableLayoutPanel
    {
      AutoSize = true,
      ColumnCount = 2,
      Dock = DockStyle.Bottom,
      Padding = new Padding(0, 8, 0, 0)
    };
    bottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    bottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    bottomRow.Controls.Add(_errorLabel, 0, 0);
    bottomRow.Controls.Add(buttons, 1, 0);

    // Docked controls added later take their edge first, so the instruction label ends up topmost
    // with the coverage label under it, bottomRow takes the bottom edge, and splitBottom, added
    // first, fills the remaining space.
    var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
    root.Controls.Add(splitBottom);
    root.Controls.Add(bottomRow);
    root.Controls.Add(_coverageLabel);
    root.Controls.Add(_instructionLabel);
    Controls.Add(root);
    // Enter triggers Continue and Escape triggers Cancel; each button's DialogResult sets the
    // form's result, which OnFormClosing then inspects.
    AcceptButton = _continueButton;
    CancelButton = _cancelButton;
    RefreshAnalysis();
  }

  /// <summary>
  /// Returns the editor's current text, including any user edits.
  /// </summary>
  public string ResumeJson => _editor.Text;
  internal string CancelButtonText => _cancelButton.Text;
  internal string ContinueButtonText => _continueButton.Text;
  /// <summary>
  /// These internal members read live control state, so counts reflect the most recent
  /// RefreshAnalysis.
  /// </summary>
  internal int DifferenceCount => _differencesList.Items.Count;
  internal string InstructionsText => _instructionLabel.Text;
  internal IReadOnlyList<string> LowConfidenceColumnTexts => [.. _lowConfidenceList.Columns.Cast<ColumnHeader>().Select(column => column.Text)];
  internal int LowConfidenceCount => _lowConfidenceList.Items.Count;
  internal IReadOnlyList<string> ReviewTabTexts => [.. _tabs.TabPages.Cast<TabPage>().Select(page => page.Text)];
  internal int UnusedBlockCount => _unusedList.Items.Count;

  protected override void OnFormClosing(FormClosingEventArgs e)
  {
    // Validation runs on every close, but only an OK result is held back when it fails.
    var validation = ImportedResumeReviewPolicy.ValidateDraft(ResumeJson);
    if (DialogResult == DialogResult.OK && !validation.IsValid)
    {
      // Cancelling the close keeps the dialog open so the user can correct the JSON.
      e.Cancel = true;
      // Errors other than Empty and RootNotObject use the generic message with validation.Detail
      // as its format argument.
      _errorLabel.Text = validation.Error switch
      {
        ImportedResumeDraftValidationError.Empty => Localizer.Get("Import_Review_EmptyJson"),
        ImportedResumeDraftValidationError.RootNotObject => Localizer.Get("Import_Review_RootMustBeObject"),
        _ => string.Format(System.Globalization.CultureInfo.CurrentCulture, Localizer.Get("Import_Review_InvalidJson"), validation.Detail)
      };
      _editor.Focus();
    }
    base.OnFormClosing(e);
  }

  /// <summary>
  /// The source view wraps its long lines, while the editor keeps JSON lines unwrapped and accepts
  /// Tab so the key inserts a tab instead of moving focus.
  /// </summary>
  private static RichTextBox CreateTextBox(bool readOnly) => new()
  {
    AcceptsTab = !readOnly,
    BackColor = SystemColors.Window,
    Dock = DockStyle.Fill,
    Font = new Font(FontFamily.GenericMonospace, 10),
    ReadOnly = readOnly,
    ShortcutsEnabled = true,
    WordWrap = readOnly
  };

  /// <summary>
  /// Each tuple adds one column in order, with its width in pixels.
  /// </summary>
  private static ListView CreateListView(params (string Text, int Width)[] columns)
  {
    var list = new ListView
    {
      Dock = DockStyle.Fill,
      FullRowSelect = true,
      GridLines = true,
      HideSelection = false,
      View = View.Details
    };
    foreach (var (text, width) in columns)
      list.Columns.Add(text, width);
    return list;
  }

  private static TabPage CreateTab(string title, Control content) => new(title)
  {
    Controls = { content }
  };

  /// <summary>
  /// Blocks are sorted by Order and each becomes one line, for example a block with Id "b3" and
  /// Text "Skills" shows as "[b3] Skills", matching the ids listed in the Source columns.
  /// </summary>
  private static string FormatSource(ResumeImportDiagnostics? diagnostics)
  {
    if (diagnostics is null)
      return string.Empty;
    return string.Join(
      Environment.NewLine,
      diagnostics.SourceBlocks
        .OrderBy(block => block.Order)
        .Select(block => $"[{block.Id}] {block.Text}"));
  }

  /// <summary>
  /// Clearing all three lists first keeps a rerun from appending duplicate rows on every keystroke.
  /// </summary>
  private void RefreshAnalysis()
  {
    _lowConfidenceList.Items.Clear();
    _unusedList.Items.Clear();
    _differencesList.Items.Clear();

    if (_diagnostics is null)
    {
      _coverageLabel.Text = string.Empty;
      return;
    }

    var analysis = ImportedResumeReviewAnalyzer.Analyze(ResumeJson, _diagnostics, _baselineJson);
    foreach (var field in analysis.LowConfidenceFields)
    {
      // Confidence uses the P0 percent format, so 0.87 shows as a whole-number percentage such as
      // 87% in an English culture.
      _lowConfidenceList.Items.Add(new ListViewItem([
        field.Target,
        field.Value,
        field.Confidence.ToString("P0", System.Globalization.CultureInfo.CurrentCulture),
        field.RuleId,
        string.Join(", ", field.SourceBlockIds)
      ]));
    }
    foreach (var block in analysis.UnusedBlocks)
      _unusedList.Items.Add(new ListViewItem([block.Id, block.Text]));
    foreach (var difference in analysis.Differences)
    {
      _differencesList.Items.Add(new ListViewItem([
        difference.Path,
        DifferenceLabel(difference.Kind),
        difference.PreviousValue ?? string.Empty,
        difference.CurrentValue ?? string.Empty
      ]));
    }

    // The coverage format receives the percentage, the used block count and the total block count,
    // in that order.
    var text = string.Format(
      System.Globalization.CultureInfo.CurrentCulture,
      L("Import_Review_Coverage"),
      analysis.CoveragePercent,
      analysis.UsedBlockCount,
      analysis.TotalBlockCount);
    // The selected profile is the first match marked Selected; a null match list yields no profile
    // text.
    var selectedProfile = _diagnostics.StructureProfileMatches?.FirstOrDefault(match => match.Selected);
    if (selectedProfile is not null)
    {
      text += "  " + string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        L("Import_Review_SelectedProfile"),
        selectedProfile.Label,
        selectedProfile.Similarity);
    }
    _coverageLabel.Text = analysis.HasBaseline
      ? text
      : text + "  " + L("Import_Review_NoBaseline");
  }

  /// <summary>
  /// Kinds without a localized label fall back to the enum member's name.
  /// </summary>
  private static string DifferenceLabel(ImportedResumeDifferenceKind kind) => kind switch
  {
    ImportedResumeDifferenceKind.Added => L("Import_Review_Added"),
    ImportedResumeDifferenceKind.Changed => L("Import_Review_Changed"),
    ImportedResumeDifferenceKind.Missing => L("Import_Review_Missing"),
    _ => kind.ToString()
  };

  /// <summary>
  /// Shorthand for Localizer.Get, used to keep column and tab definitions short.
  /// </summary>
  private static string L(string key) => Localizer.Get(key);
}
