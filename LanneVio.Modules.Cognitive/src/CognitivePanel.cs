/*
 * Hosts a résumé-to-job-ad matching view: a JSON résumé tree, a job description box, a grid of
 * requirement-to-CV hits, recommendation text and a score line. Hosts feed it through
 * SetResumeJson and SetJobDescription, or the user opens a file or triggers the load events from a
 * "Match" menu that AttachMenu inserts into the host's MenuStrip. Choosing Run calls RunAsync. It
 * parses the stored résumé JSON and the job text, scores them and links requirements to CV hits
 * off the UI thread, then fills the labels and grid. Each grid row's Tag holds a (section,
 * requirement, CvHit) tuple, which the double-click dialog and the "add to custom CV" context item
 * both read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanneVio.Abstractions;
using LanneVio.Modules.Matcher.Core;
using LanneVio.Modules.Matcher.UI;
using LanneVio.SharedResources;

namespace LanneVio.Modules.Cognitive;

public sealed class CognitivePanel : UserControl
{
    /// <summary>
    /// Raised from the grid's context menu with the current row's section, requirement and hit,
    /// only for rows whose hit has non-blank text.
    /// </summary>
    public event EventHandler<AddToCustomCvEventArgs>? AddToCustomCvRequested;

    private readonly TreeView _tvResume;
    private readonly TextBox _tbJobDescription;
    private readonly Label _lblScores;
    private readonly TextBox _tbRecommendations;
    private readonly DataGridView _grid;
    private readonly ContextMenuStrip _gridMenu;
    private readonly ToolStripMenuItem _miAddToCustom;

    private readonly ToolStripMenuItem _miLoadCv;
    private readonly ToolStripMenuItem _miLoadCvFromGithub;
    private readonly ToolStripMenuItem _miLoadJobDescription;
    private readonly ToolStripMenuItem _miLoadJobDescriptionFromUrl;
    private readonly ToolStripMenuItem _menuExit;
    private readonly ToolStripSeparator _menuSeparator;
    private readonly ToolStripSeparator _menuSeparatorLoad;

    public event EventHandler? LoadCvFromGithubRequested;
    public event EventHandler? LoadJobDescriptionRequested;
    public event EventHandler? LoadJobDescriptionFromUrlRequested;
    public event EventHandler? ResumeLoaded;
    public event EventHandler? JobDescriptionLoaded;
    public event EventHandler? AnalysisCompleted;

    /// <summary>
    /// Null until AttachMenu runs; being non-null is what stops a second AttachMenu call from
    /// building a duplicate menu.
    /// </summary>
    private ToolStripMenuItem? _menuRoot;
    private ToolStripMenuItem? _menuRun;
    private TabControl? _hostTabControl;
    private TabPage? _hostTabPage;

    /// <summary>
    /// Raw résumé JSON as last passed to SetResumeJson. RunAsync reads this field, not the tree, so
    /// a string the tree could not parse is still kept and used.
    /// </summary>
    private string? _currentResumeJson;
    private readonly ILicenseContext _license;

    public CognitivePanel(ILicenseContext license)
    {
        _tvResume = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        _tbJobDescription = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Both,
            Dock = DockStyle.Fill,
            AcceptsReturn = true,
            AcceptsTab = true,
            WordWrap = false
        };
        _lblScores = new Label { AutoSize = true };
        _tbRecommendations = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill
        };

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        _gridMenu = new ContextMenuStrip();
        _miAddToCustom = new ToolStripMenuItem(Resource1.Context_AddToCustomCV);

        _miLoadCv = new ToolStripMenuItem(Resource1.CognitivePanel_MenuOpenCv);
        _miLoadCvFromGithub = new ToolStripMenuItem(Resource1.Menu_ReadFromGithub);
        _miLoadJobDescription = new ToolStripMenuItem(Resource1.CognitivePanel_MenuOpenJd);
        _miLoadJobDescriptionFromUrl = new ToolStripMenuItem(Resource1.Menu_ReadJobAdFromUrl);
        _menuExit = new ToolStripMenuItem(Resource1.Menu_Exit);
        _menuSeparator = new ToolStripSeparator();
        _menuSeparatorLoad = new ToolStripSeparator();

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4
        };
        // Four rows: the description and tree pair (45%), the hit grid (45%), recommendations
        // (10%), and the score label sized to its text.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 10f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var upperGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1
        };
        upperGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        upperGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        var recommendationsBox = new GroupBox
        {
            Text = Resource1.MatchPanel_Recommendations,
            Dock = DockStyle.Fill
        };
        recommendationsBox.Controls.Add(_tbRecommendations);
        var descriptionBox = new GroupBox
        {
            Text = Resource1.MatchPanel_JobDescription,
            Dock = DockStyle.Fill
        };
        descriptionBox.Controls.Add(_tbJobDescription);
        // The job description sits in the left column and the résumé tree in the right, though the
        // tree box reuses the "from CV" column caption.
        upperGrid.Controls.Add(descriptionBox, 0, 0);

        var treeBox = new GroupBox
        {
            Text = Resource1.MatchPanel_ColumnFromCv,
            Dock = DockStyle.Fill
        };
        treeBox.Controls.Add(_tvResume);
        upperGrid.Controls.Add(treeBox, 1, 0);

        layout.Controls.Add(upperGrid, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(recommendationsBox, 0, 2);
        layout.Controls.Add(_lblScores, 0, 3);

        Controls.Add(layout);

        InitGrid();
        InitContextMenu();

        // Assigned after InitGrid and InitContextMenu; neither reads it, so this order does not
        // matter for them.
        _license = license;
    }

    public TreeView ResumeTree => _tvResume;

    public bool IsJobDescriptionFocused => _tbJobDescription.Focused;

    public void SetGitHubReadEnabled(bool enabled)
    {
        _miLoadCvFromGithub.Enabled = enabled;
    }


    /// <summary>
    /// A null or blank string empties the tree; ResumeLoaded is raised either way, even if the JSON
    /// fails to parse.
    /// </summary>
    public void SetResumeJson(string? json)
    {
        _currentResumeJson = json;
        PopulateResumeTree(json);
        ResumeLoaded?.Invoke(this, EventArgs.Empty);
    }

    public void SetJobDescription(string? jobDescription)
    {
        // Null becomes an empty string, so RunAsync then stops at its "no job description" check.
        _tbJobDescription.Text = jobDescription ?? string.Empty;
        JobDescriptionLoaded?.Invoke(this, EventArgs.Empty);
    }

    public void AttachMenu(
    MenuStrip menuStrip,
    TabControl hostTabControl,
    TabPage hostTabPage)
    {
        // The host sets the tab up on every licence application; the menu is built once.
        if (_menuRoot is not null) return;

        _hostTabControl = hostTabControl;
        _hostTabPage = hostTabPage;

        // Looks the caption up for the current UI culture and falls back to the generated resource
        // property if the lookup returns null.
        string matchMenu = Resource1.ResourceManager
                               .GetString("Menu_Match", System.Globalization.CultureInfo.CurrentUICulture)
                           ?? Resource1.Menu_Match;

        string matchRun = Resource1.ResourceManager
                              .GetString("Menu_Match_Run", System.Globalization.CultureInfo.CurrentUICulture)
                          ?? Resource1.Menu_Match_Run;

        // The menu starts visible only if the host tab is already selected; the Selected handler
        // below keeps it in sync after that.
        _menuRoot = new ToolStripMenuItem(matchMenu)
        {
            Visible = hostTabControl.SelectedTab == hostTabPage
        };

        _menuRun = new ToolStripMenuItem(matchRun);
        // Because the guard above lets this run once, each menu item gets a single Click handler.
        // RunAsync handles its own failures, so the async lambda has nothing left to surface.
        _menuRun.Click += async (_, __) => await RunAsync();
        _miLoadCv.Click += (_, __) => LoadCvFromFile();
        _miLoadCvFromGithub.Click += (_, __) => LoadCvFromGithubRequested?.Invoke(this, EventArgs.Empty);
        _miLoadJobDescription.Click += (_, __) => LoadJobDescriptionRequested?.Invoke(this, EventArgs.Empty);
        _miLoadJobDescriptionFromUrl.Click += (_, __) => LoadJobDescriptionFromUrlRequested?.Invoke(this, EventArgs.Empty);

        _menuExit.Click += (_, __) => menuStrip.FindForm()?.Close();

        _miLoadCv.ShortcutKeys = Keys.Control | Keys.O;
        _miLoadCv.ShowShortcutKeys = true;
        _miLoadCvFromGithub.ShortcutKeys = Keys.Control | Keys.Shift | Keys.O;
        _miLoadCvFromGithub.ShowShortcutKeys = true;
        _menuExit.ShortcutKeys = Keys.Alt | Keys.F4;
        _menuExit.ShowShortcutKeys = true;

        _menuRoot.DropDownItems.Add(_menuRun);
        _menuRoot.DropDownItems.Add(_menuSeparatorLoad);
        _menuRoot.DropDownItems.Add(_miLoadCv);
        _menuRoot.DropDownItems.Add(_miLoadCvFromGithub);
        _menuRoot.DropDownItems.Add(_miLoadJobDescription);
        _menuRoot.DropDownItems.Add(_miLoadJobDescriptionFromUrl);
        _menuRoot.DropDownItems.Add(_menuSeparator);
        _menuRoot.DropDownItems.Add(_menuExit);

        // Insert before the item keyed "visToolStripMenuItem1". Failing that, insert before the
        // help item, matched by name ignoring case. Failing that, insert before the last item:
        // with 5 items the index is 4, and an empty strip gives Max(0, -1) = 0.
        int insertIndex = menuStrip.Items.IndexOfKey("visToolStripMenuItem1");
        if (insertIndex < 0)
        {
            var helpItem =
                menuStrip.Items.OfType<ToolStripMenuItem>()
                         .FirstOrDefault(i =>
                             string.Equals(i.Name, "hjelpToolStripMenuItem",
                                           StringComparison.OrdinalIgnoreCase));

            insertIndex = helpItem != null
                            ? menuStrip.Items.IndexOf(helpItem)
                            : Math.Max(0, menuStrip.Items.Count - 1);
        }
        menuStrip.Items.Insert(insertIndex, _menuRoot);

        hostTabControl.Selected += (_, e) =>
        {
            if (_menuRoot is null) return;
            _menuRoot.Visible = e.TabPage == hostTabPage;
        };

        // When the panel is disposed, the menu root is taken out of the host strip, so the strip
        // does not keep a menu that would open a dead panel.
        this.Disposed += (_, __) =>
        {
            if (_menuRoot is not null && menuStrip.Items.Contains(_menuRoot))
                menuStrip.Items.Remove(_menuRoot);
            _menuRun?.Dispose();
            _menuRoot?.Dispose();
        };
    }

    /// <summary>
    /// Opens a résumé JSON file into the panel.
    /// </summary>
    private void LoadCvFromFile()
    {
        // A cancelled dialog returns early and leaves the current résumé untouched.
        using var dialog = new OpenFileDialog
        {
            Title = Resource1.CognitivePanel_MenuOpenCv,
            Filter = Resource1.CognitivePanel_CvFilter,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            SetResumeJson(File.ReadAllText(dialog.FileName));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Read errors are shown in the score label instead of a dialog; other exception types
            // are not caught here.
            _lblScores.Text = exception.Message;
        }
    }

    /// <summary>
    /// The six column names are fixed keys; SortCompare below checks the name "Score".
    /// </summary>
    private void InitGrid()
    {
        _grid.Columns.Clear();

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Section",
            HeaderText = Resource1.MatchPanel_ColumnSection,
            FillWeight = 10,
            SortMode = DataGridViewColumnSortMode.Automatic
        });

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Requirement",
            HeaderText = Resource1.MatchPanel_ColumnRequirement,
            FillWeight = 40,
            SortMode = DataGridViewColumnSortMode.Automatic
        });

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "From",
            HeaderText = Resource1.MatchPanel_ColumnFromCv,
            FillWeight = 10,
            SortMode = DataGridViewColumnSortMode.Automatic
        });

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Text",
            HeaderText = Resource1.MatchPanel_ColumnMatchingText,
            FillWeight = 30,
            SortMode = DataGridViewColumnSortMode.Automatic
        });

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Score",
            HeaderText = Resource1.MatchPanel_ColumnScore,
            FillWeight = 5,
            SortMode = DataGridViewColumnSortMode.Automatic
        });

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Tokens",
            HeaderText = Resource1.MatchPanel_ColumnTokens,
            FillWeight = 5,
            SortMode = DataGridViewColumnSortMode.Automatic
        });

        _grid.CellDoubleClick += Grid_CellDoubleClick;
        _grid.MouseDown += Grid_MouseDown;
        _grid.ContextMenuStrip = _gridMenu;

        // Scores are text written with "F3", so a plain string sort would put "10.000" before
        // "9.500". When both cells parse as doubles, they are compared as numbers. If either fails
        // to parse, Handled stays false and the grid's default comparison applies.
        _grid.SortCompare += (s, e) =>
        {
            if (e.Column.Name == "Score")
            {
                if (double.TryParse(e.CellValue1?.ToString(), out var d1) &&
                    double.TryParse(e.CellValue2?.ToString(), out var d2))
                {
                    e.SortResult = d1.CompareTo(d2);
                    e.Handled = true;
                }
            }
        };
    }

    private void InitContextMenu()
    {
        _gridMenu.Items.Clear();
        _gridMenu.Items.Add(_miAddToCustom);

        _miAddToCustom.Click += (_, __) =>
        {
            var row = _grid.CurrentRow;
            // Only rows whose Tag is a (string, string, CvHit) tuple can raise the event; any
            // other Tag does nothing.
            if (row is not { Tag: (string section, string requirement, CvHit hit) })
                return;

            AddToCustomCvRequested?.Invoke(this, new AddToCustomCvEventArgs(section, requirement, hit));
        };

        // Zero-hit rows carry a CvHit with empty Text, so for them, and for rows with no tuple
        // Tag, the menu is cancelled instead of shown with a disabled item.
        _gridMenu.Opening += (_, e) =>
        {
            var row = _grid.CurrentRow;
            _miAddToCustom.Enabled =
                row is { Tag: (string _, string _, CvHit hit) } && !string.IsNullOrWhiteSpace(hit.Text);

            if (!_miAddToCustom.Enabled)
                e.Cancel = true;
        };
    }

    /// <summary>
    /// A right-click would otherwise leave CurrentRow where it was. Moving the current cell to the
    /// clicked row makes the context menu's Opening and Click handlers act on that row.
    /// </summary>
    private void Grid_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;

        var hit = _grid.HitTest(e.X, e.Y);
        if (hit.Type == DataGridViewHitTestType.Cell && hit.RowIndex >= 0)
        {
            _grid.ClearSelection();
            // Uses column 0 if the hit test gave no column index.
            _grid.CurrentCell = _grid.Rows[hit.RowIndex].Cells[hit.ColumnIndex >= 0 ? hit.ColumnIndex : 0];
            _grid.Rows[hit.RowIndex].Selected = true;
        }
    }

    private void Grid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // A RowIndex of -1 is a header double-click and is ignored.
        if (e.RowIndex < 0) return;

        if (_grid.Rows[e.RowIndex].Tag is not (string section, string requirement, CvHit hit))
            return;

        // Zero-hit rows also match the tuple pattern, so their dialog opens with empty source,
        // path and text.
        using var dlg = new HighlightDialog(
            section,
            requirement,
            $"{hit.Source} ({hit.Path})",
            hit.Text,
            hit.OverlapTokens ?? Array.Empty<string>(),
            hit.NodeJson,
            hit.ParentJson);

        dlg.ShowDialog(this);
    }

    private async Task RunAsync()
    {
        // The guards run in order (licence, résumé, job text). Each writes its message to the
        // score label, clears the recommendations and leaves the grid as it was.
        if (!_license.IsModuleIncluded(EnumAppModules.CognitiveAssistant.ToString()))
        {
            _lblScores.Text = Resource1.MatchPanel_ModuleDisabled;
            _tbRecommendations.Text = string.Empty;
            return;
        }

        if (string.IsNullOrWhiteSpace(_currentResumeJson))
        {
            _lblScores.Text = Resource1.MatchPanel_NoResumeLoaded;
            _tbRecommendations.Text = string.Empty;
            return;
        }

        if (string.IsNullOrWhiteSpace(_tbJobDescription.Text))
        {
            _lblScores.Text = Resource1.MatchPanel_NoJobDescription;
            _tbRecommendations.Text = string.Empty;
            return;
        }

        try
        {
            _lblScores.Text = Resource1.MatchPanel_Running;

            // The lambda reads _currentResumeJson when it runs on the thread pool, not when
            // RunAsync was called. After each await, WinForms resumes on the UI thread, so the
            // control updates below are on that thread.
            var resumeModel = await Task.Run(() => ResumeModel.FromJson(_currentResumeJson));

            // The section config is loaded again from job_sections.json beside the executable on
            // every run, and the job text is parsed on the UI thread.
            var jobParseConfig = JobParseConfigLoader.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "job_sections.json"));
            var posting = JobParser.Parse(_tbJobDescription.Text, jobParseConfig);
            var matcherImpl = Services.Matcher;
            var summary = await Task.Run(() => matcherImpl.Match(resumeModel, posting));
            // Link is only reachable through TfidfResumeMatcher. If the cast fails, the exception
            // lands in the catch below like any other failure.
            var requirementLinks = await Task.Run(() => ((TfidfResumeMatcher)matcherImpl).Link(resumeModel, posting, 3));

            // The format receives four values in order: the Ansvarsomrader, Hovedoppgaver and
            // Kvalifikasjoner section scores, then the overall score.
            _lblScores.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Resource1.MatchPanel_ScoreSummaryFormat, summary.Ansvarsomrader.Score, summary.Hovedoppgaver.Score, summary.Kvalifikasjoner.Score, summary.OverallScore);
            _tbRecommendations.Text = FormatRecommendations(
                MatchRecommendationBuilder.Build(summary, requirementLinks, 3));
            // AnalysisCompleted is raised after the scores and advice are shown, but before the grid
            // rows are rebuilt.
            AnalysisCompleted?.Invoke(this, EventArgs.Empty);

            // The old rows are cleared only after matching succeeded. If an exception came
            // earlier, the previous run's rows stay beside the error message.
            _grid.Rows.Clear();

            foreach (var item in requirementLinks)
            {
                if (item.Hits.Count == 0)
                {
                    // A requirement with no hits still gets one row, with score 0 written like the
                    // hit scores, so every requirement is listed and sorts by number.
                    int rowIndex = _grid.Rows.Add(
                        item.Section,
                        item.Requirement,
                        "",
                        Resource1.MatchPanel_NoHits,
                        0.0.ToString("F3"),
                        "");
                    // The Tag uses an empty CvHit so the row still matches the tuple pattern; its
                    // empty Text keeps the context menu closed.
                    _grid.Rows[rowIndex].Tag = (item.Section, item.Requirement, new CvHit("", "", "", 0.0, Array.Empty<string>(), "", ""));
                }
                else
                {
                    foreach (var hit in item.Hits)
                    {
                        // Each hit gets its own row, so a requirement with three hits shows three
                        // rows sharing its section and requirement text.
                        int rowIndex = _grid.Rows.Add(
                            item.Section,
                            item.Requirement,
                            hit.Source,
                            hit.Text,
                            hit.Score.ToString("F3"),
                            string.Join(", ", hit.OverlapTokens ?? Array.Empty<string>()));
                        _grid.Rows[rowIndex].Tag = (item.Section, item.Requirement, hit);
                    }
                }
            }
        }
        catch (Exception)
        {
            // Any exception from parsing, matching or linking ends up here; the recommendations
            // box is cleared.
            _lblScores.Text = Resource1.MatchPanel_ErrorDuringMatching;
            _tbRecommendations.Text = string.Empty;
        }
    }

    private static string FormatRecommendations(
        IReadOnlyList<MatchRecommendation> recommendations)
    {
        // An empty list gives the "no recommendations" text instead of an empty box.
        if (recommendations.Count == 0)
        {
            return Resource1.MatchPanel_NoRecommendations;
        }

        // Each recommendation is written on its own line; a kind the switch does not know adds a
        // blank line.
        return string.Join(
            Environment.NewLine,
            recommendations.Select(FormatRecommendation));
    }

    private static string FormatRecommendation(
        MatchRecommendation recommendation)
    {
        // Each kind fills its own format: StrengthenSection uses only the section,
        // ReviewRequirement the requirement then the section, and PromoteEvidence the shortened
        // text, its source and the requirement.
        return recommendation.Kind switch
        {
            MatchRecommendationKind.StrengthenSection =>
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resource1.MatchPanel_RecommendationStrengthenSectionFormat,
                    recommendation.Section),

            MatchRecommendationKind.ReviewRequirement =>
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resource1.MatchPanel_RecommendationReviewRequirementFormat,
                    recommendation.Requirement,
                    recommendation.Section),

            MatchRecommendationKind.PromoteEvidence =>
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resource1.MatchPanel_RecommendationPromoteEvidenceFormat,
                    Truncate(recommendation.Text),
                    recommendation.Source,
                    recommendation.Requirement),

            _ => string.Empty
        };
    }

    /// <summary>
    /// Line breaks become spaces and the ends are trimmed. Past maxLength, the first maxLength - 1
    /// characters are kept plus "…". A 100-character text with the default 80 gives 79 characters
    /// plus the ellipsis, 80 in all. Null or blank gives an empty string.
    /// </summary>
    private static string Truncate(string value, int maxLength = 80)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.ReplaceLineEndings(" ").Trim();

        return normalized.Length <= maxLength
            ? normalized
            : normalized[..(maxLength - 1)] + "…";
    }

    private void PopulateResumeTree(string? json)
    {
        // Cleared first, so a parse failure below leaves an empty tree rather than the previous
        // résumé.
        _tvResume.Nodes.Clear();
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            // The root is added to the tree only after the whole JSON has been walked, so a
            // failure part-way through adds nothing. Only the root is expanded; deeper levels stay
            // collapsed.
            var root = new TreeNode("resume");
            BuildTreeFromJson(root, doc.RootElement);
            _tvResume.Nodes.Add(root);
            root.Expand();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Walks the JSON recursively. Object properties become named nodes and array items become
    /// "[0]", "[1]" and so on, while scalars become leaf nodes under their parent. For
    /// {"skills":["x","y"]} the tree is skills &gt; [0] &gt; x and skills &gt; [1] &gt; y. An
    /// Undefined element adds nothing.
    /// </summary>
    private static void BuildTreeFromJson(TreeNode parentNode, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    var propertyNode = new TreeNode(property.Name);
                    parentNode.Nodes.Add(propertyNode);
                    BuildTreeFromJson(propertyNode, property.Value);
                }
                break;
            case JsonValueKind.Array:
                int index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    var itemNode = new TreeNode($"[{index}]");
                    parentNode.Nodes.Add(itemNode);
                    BuildTreeFromJson(itemNode, item);
                    index++;
                }
                break;
            case JsonValueKind.String:
                // Strings are added without quotes; the other scalars below use JsonElement's own
                // text.
                parentNode.Nodes.Add(new TreeNode(element.GetString() ?? string.Empty));
                break;
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
            case JsonValueKind.Null:
                parentNode.Nodes.Add(new TreeNode(element.ToString()));
                break;
        }
    }
}
