/*
 * Handles the main window's menu commands, shortcut keys and panel events. Job descriptions and
 * CVs are loaded from a file, a URL or GitHub into the customizer or cognitive panels. CV items
 * are copied into the tailored tree, settings and help are opened, and window placement is
 * restored and saved. Handlers share _customizePanel, which EnsureCustomizePanel creates on demand
 * and which can stay null, and _cognitivePanel. While _fileOperationCancellation is non-null,
 * shortcut keys are swallowed. Export runs SaveTreeToFileAsync inside RunFileOperationAsync: the
 * tree becomes JSON, a plugin handler or the built-in JSON Resume converter converts it, the
 * result is validated and written, and the unsaved flag is cleared only if the tree did not change
 * meanwhile.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using LanneVio.Abstractions;
using LanneVio.Converter;
using LanneVio.Modules.AiCvManipulator;
using LanneVio.Modules.Customizer;
using LanneVio.MyApplication;
using LanneVio.Platform;
using LanneVio.Shared;
using LanneVio.SharedResources;
using LanneVio.ViewerHost;
using Microsoft.Extensions.DependencyInjection;
using SC.Module.Logger;
using LanneVio.Licensing;
using LanneVio.Updater;
using LanneVio.Validator;

namespace LanneVio;

public partial class MainForm : Form
{
    /// <summary>
    /// Also reached through Ctrl+O when the job ad box has focus on the customize tab. The panel is
    /// created first because the menu can be used before the tab was ever opened.
    /// </summary>
    private void AICustomizerJobAdOpenMenuItem_Click(object sender, EventArgs e)
    {
        EnsureCustomizePanel();
        if (_customizePanel == null)
        {
            return;
        }

        var text = ReadJobDescriptionFile();
        // Only null stops here, meaning a cancelled dialog or a read error. An empty file still
        // replaces the job ad text, whereas the URL handler below also skips blank text.
        if (text is null)
        {
            return;
        }

        _customizePanel.SetJobAdText(text);
        SetGeneralStatus(WorkflowGuidance.AfterAiCustomizerJobDescriptionLoaded());
    }

    /// <summary>
    /// Asks for a job description file and returns its text, or null when the user cancels or
    /// the file cannot be read (the failure is shown).
    /// </summary>
    private string? ReadJobDescriptionFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = Localizer.Get("CognitivePanel_OpenJdTitle"),
            Filter = Localizer.Get("CognitivePanel_JdFilter"),
            Multiselect = false,
            CheckFileExists = true,
            CheckPathExists = true,
        };

        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return null;
        }

        // CheckFileExists makes the dialog reject missing files, but reading can still fail, for
        // example when access is denied. The error is shown here, so callers only have to test for
        // null.
        try
        {
            return File.ReadAllText(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                string.Format(Localizer.Get("Msg_ReadingFileFailed"), ex.Message),
                Localizer.Get("Caption_ReadFailed"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return null;
        }
    }

    /// <summary>
    /// The BusyCursorScope covers the await, so the busy cursor stays until the URL fetch has ended
    /// and is restored on every exit, including the early return for blank text.
    /// </summary>
    private async void AICustomizerJobAdReadFromUrlMenuItem_Click(object sender, EventArgs e)
    {
        EnsureCustomizePanel();
        if (_customizePanel == null)
        {
            return;
        }

        using (new BusyCursorScope(this))
        {
            var jobAdText = await BrowseAndTryReadJobAdFromUrlAsync();
            if (string.IsNullOrWhiteSpace(jobAdText))
            {
                return;
            }

            _customizePanel.SetJobAdText(jobAdText);
            SetGeneralStatus(WorkflowGuidance.AfterAiCustomizerJobDescriptionLoaded());
        }
    }

    /// <summary>
    /// There is no busy cursor here, unlike the URL handlers. The null-conditional call drops the
    /// result if the cognitive panel no longer exists.
    /// </summary>
    private async void CognitivePanel_LoadCvFromGithubRequested(object? sender, EventArgs e)
    {
        var json = await BrowseAndTryReadResumeFromGitHubAsync();
        if (!string.IsNullOrWhiteSpace(json))
        {
            _cognitivePanel?.SetResumeJson(json);
        }
    }

    /// <summary>
    /// Reached from the panel's own request and from Ctrl+O on the cognitive tab when its job
    /// description box has focus.
    /// </summary>
    private void CognitivePanel_LoadJobDescriptionRequested(object? sender, EventArgs e)
    {
        var text = ReadJobDescriptionFile();
        if (text is not null)
        {
            _cognitivePanel?.SetJobDescription(text);
        }
    }

    private async void CognitivePanel_LoadJobDescriptionFromUrlRequested(object? sender, EventArgs e)
    {
        using (new BusyCursorScope(this))
        {
            var jobDescription = await BrowseAndTryReadJobAdFromUrlAsync();
            if (!string.IsNullOrWhiteSpace(jobDescription))
            {
                _cognitivePanel?.SetJobDescription(jobDescription);
            }
        }
    }

    /// <summary>
    /// These three handlers only turn cognitive panel events into localized guidance in the status
    /// area.
    /// </summary>
    private void CognitivePanel_ResumeLoaded(object? sender, EventArgs e)
    {
        SetGeneralStatus(Localizer.Get("Guidance_CognitiveResumeLoaded"));
    }

    private void CognitivePanel_JobDescriptionLoaded(object? sender, EventArgs e)
    {
        SetGeneralStatus(Localizer.Get("Guidance_CognitiveJobDescriptionLoaded"));
    }

    private void CognitivePanel_AnalysisCompleted(object? sender, EventArgs e)
    {
        SetGeneralStatus(Localizer.Get("Guidance_CognitiveAnalysisCompleted"));
    }

    /// <summary>
    /// Puts the CV item that holds the hit into the tailored CV, placed as a drag from the master CV
    /// places it: for "work[0].highlights[1]" the job work[0] (the hit's parent), for
    /// "basics.summary" the summary line.
    /// </summary>
    private void CognitivePanel_AddToCustomCvRequested(object? sender, LanneVio.Modules.Matcher.UI.AddToCustomCvEventArgs e)
    {
        EnsureCustomizePanel();
        var path = e.Hit.Path;
        // sectionEnd is the index of the first '.' or '['. For "work[0].highlights[1]" it is 4,
        // and for "basics.summary" it is 6. A value of -1 (no separator, e.g. "basics") or 0
        // (nothing before it) means no section name, and nothing is added.
        var sectionEnd = path.IndexOfAny(['.', '[']);
        if (_customizePanel == null || sectionEnd <= 0)
        {
            return;
        }

        // For "work[0]..." path[4] is '[', so the parent's JSON is wrapped as a one-element array.
        // For "basics.summary" the text after index 6 split at '.' or '[' gives "summary", so the
        // item becomes {"summary": <hit JSON>}.
        var itemJson = path[sectionEnd] == '['
            ? $"[{e.Hit.ParentJson}]"
            : $"{{\"{path[(sectionEnd + 1)..].Split('.', '[')[0]}\": {e.Hit.NodeJson}}}";
        // The section node sits under a throwaway "resume" root, so the built subtree has the same
        // shape as a section in the master tree.
        var sectionNode = new TreeNode("resume").Nodes.Add(path[..sectionEnd]);
        // The JsonDocument is disposed right after the tree is built, so BuildTreeFromJson must
        // not keep the JsonElement past this block.
        using (var item = System.Text.Json.JsonDocument.Parse(itemJson))
        {
            TreeViewHelper.BuildTreeFromJson(sectionNode, item.RootElement);
        }

        // The first node built under the section goes to AddToRightTree, as a node dragged from
        // the master CV would. UpdateRightSideDerivedUi then refreshes what depends on the
        // tailored tree, as AddSelectedLeftNodeToTailored also does.
        _customizePanel.AddToRightTree(sectionNode.Nodes[0]);
        UpdateRightSideDerivedUi();
    }

    /// <summary>
    /// Resolves the panel from the service provider once and caches it in the field. On failure it
    /// logs and returns false, and the field stays null, so the next call tries again.
    /// </summary>
    private bool EnsureAiAssistedCvManipulatorPanelLoaded()
    {
        if (_aiAssistedCvManipulatorPanel != null)
        {
            return true;
        }

        try
        {
            _aiAssistedCvManipulatorPanel = _services.GetRequiredService<AiAssistedCvManipulatorPanel>();
            _aiAssistedCvManipulatorPanel.Dock = DockStyle.Fill;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kunne ikke laste panelet for AI-assistert CV-redigering.");
            return false;
        }
    }

    /// <summary>
    /// The update check is awaited before pending licence messages are shown, so its prompt comes
    /// first.
    /// </summary>
    private async void MainForm_LoadAsync(object sender, EventArgs e)
    {
        await CheckForUpdateAndOfferToDownload();
        await ShowPendingSentinelClientMessagesAsync();
    }

    /// <summary>
    /// Each message is shown modally and marked as shown right after its own dialog closes. If the
    /// loop stops early, the messages already seen stay marked and the rest remain pending. The
    /// `as` cast passes null when _license is not a LicenseContext.
    /// </summary>
    private async Task ShowPendingSentinelClientMessagesAsync()
    {
        var messages = await _clientLicenseMessageService.GetPendingMessagesAsync(_license as LanneVio.Licensing.LicenseContext);
        foreach (var message in messages)
        {
            MessageBox.Show(
                this,
                BuildSentinelClientMessageText(message),
                Localizer.Get("SentinelClientMessages_Caption"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            _clientLicenseMessageService.MarkMessagesAsShown(new[] { message });
        }
    }

    /// <summary>
    /// A blank title is replaced by the localized fallback. A blank body yields the title alone;
    /// otherwise an empty line separates title and body.
    /// </summary>
    private static string BuildSentinelClientMessageText(ClientLicenseMessage message)
    {
        var title = string.IsNullOrWhiteSpace(message.Title)
            ? Localizer.Get("SentinelClientMessages_TitleFallback")
            : message.Title;

        if (string.IsNullOrWhiteSpace(message.Body))
        {
            return title;
        }

        return $"{title}{Environment.NewLine}{Environment.NewLine}{message.Body}";
    }

    /// <summary>
    /// The saved size is always applied. The saved location is used only when the whole saved
    /// rectangle fits in the working area of the screen holding its top-left corner, for example
    /// not after that monitor was removed. Otherwise Windows picks the position.
    /// </summary>
    private void MainForm_Load(object sender, EventArgs e)
    {
        Size = Properties.Settings.Default.WindowSize;
        Point location = Properties.Settings.Default.WindowLocation;
        Rectangle workingArea = Screen.FromPoint(location).WorkingArea;
        if (workingArea.Contains(new Rectangle(location, Size)))
        {
            StartPosition = FormStartPosition.Manual;
            Location = location;
        }
        else
        {
            StartPosition = FormStartPosition.WindowsDefaultLocation;
        }

        // A saved state string that does not parse as a FormWindowState falls back to Normal.
        if (Enum.TryParse<FormWindowState>(Properties.Settings.Default.WindowState, out FormWindowState state))
        {
            WindowState = state;
        }
        else
        {
            WindowState = FormWindowState.Normal;
        }
    }

    /// <summary>
    /// Any running file operation is cancelled first. Location and size are stored only in the
    /// Normal state, so a maximized or minimized window keeps the last normal bounds. The viewer
    /// server stop is started but not awaited.
    /// </summary>
    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        _fileOperationCancellation?.Cancel();
        if (WindowState == FormWindowState.Normal)
        {
            Properties.Settings.Default.WindowLocation = Location;
            Properties.Settings.Default.WindowSize = Size;
        }

        Properties.Settings.Default.WindowState = WindowState.ToString();
        Properties.Settings.Default.Save();

        _viewerServer?.StopAsync();
    }

    /// <summary>
    /// Cancels a running file operation and disposes the status reset timer before the form's
    /// components.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _fileOperationCancellation?.Cancel();
            _statusResetTimer?.Dispose();
            components?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// While a file operation runs (_fileOperationCancellation is non-null), every key except
    /// Alt+F4 is reported as handled, so no other command can start. Alt+F4 goes on to base and can
    /// still close the window.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_fileOperationCancellation != null && keyData != (Keys.F4 | Keys.Alt))
        {
            return true;
        }

        if (IsAiAssistedCvManipulatorTabActive())
        {
            if (keyData == (Keys.O | Keys.Control))
            {
                AiAssistedCvManipulatorOpenMenuItem_Click(this, EventArgs.Empty);
                return true;
            }

            // Without GitHub credentials Ctrl+Shift+O is not handled here and falls through to
            // base.
            if (keyData == (Keys.O | Keys.Control | Keys.Shift) && HasGitHubCredentials())
            {
                AiAssistedCvManipulatorReadFromGitHubMenuItem_Click(this, EventArgs.Empty);
                return true;
            }

            if (keyData == (Keys.Enter | Keys.Control))
            {
                AiAssistedCvManipulatorExecuteMenuItem_Click(this, EventArgs.Empty);
                return true;
            }
        }

        if (IsCustomizeTabActive())
        {
            // This check must stay before the plain Ctrl+O below. Otherwise Ctrl+O in the job ad
            // box would open a CV instead of a job description.
            if (_customizePanel?.IsJobAdFocused == true && keyData == (Keys.O | Keys.Control))
            {
                AICustomizerJobAdOpenMenuItem_Click(this, EventArgs.Empty);
                return true;
            }

            if (keyData == (Keys.O | Keys.Control))
            {
                openToolStripMenuItem_Click(this, EventArgs.Empty);
                return true;
            }

            if (keyData == (Keys.O | Keys.Control | Keys.Shift) && HasGitHubCredentials())
            {
                CustomizerReadFromGitHubMenuItem_Click(this, EventArgs.Empty);
                return true;
            }

            if (keyData == (Keys.S | Keys.Control))
            {
                // Ctrl+S exports the tailored tree and Ctrl+P shows it in the viewer, both through
                // the same handlers as their menu items.
                toolStripMenuItem8_Click(this, EventArgs.Empty);
                return true;
            }

            if (keyData == (Keys.P | Keys.Control))
            {
                visIViewerToolStripMenuItem_Click(this, EventArgs.Empty);
                return true;
            }
        }

        if (IsCognitiveTabActive())
        {
            // On the cognitive tab only Ctrl+O in the job description box is handled. Every other
            // key goes to base.
            if (_cognitivePanel?.IsJobDescriptionFocused == true && keyData == (Keys.O | Keys.Control))
            {
                CognitivePanel_LoadJobDescriptionRequested(this, EventArgs.Empty);
                return true;
            }
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// The AI tab page can be null, and then this is false. The other two checks compare against
    /// the designer's fixed tab pages.
    /// </summary>
    private bool IsAiAssistedCvManipulatorTabActive()
    {
        return _aiAssistedCvManipulatorTabPage != null
            && tabControl1 != null
            && ReferenceEquals(tabControl1.SelectedTab, _aiAssistedCvManipulatorTabPage);
    }

    private bool IsCognitiveTabActive()
    {
        return tabControl1?.SelectedTab == tabPage2;
    }

    private bool IsCustomizeTabActive()
    {
        return tabControl1?.SelectedTab == tabPage1;
    }

    /// <summary>
    /// Asks for confirmation only when _fileNotSaved is set; any answer but Yes cancels. Close
    /// raises FormClosing, which saves the window settings.
    /// </summary>
    private void exitToolStripMenuItem_Click(object sender, EventArgs e)
    {
        if (_fileNotSaved)
        {
            if (MessageBox.Show(Localizer.Get("Msg_UnsavedChangesConfirm"), Localizer.Get("Caption_UnsavedChanges"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }
        }
        SetGeneralStatus(Localizer.Get("Msg_ApplicationExited"), 3);
        Close();

    }

    /// <summary>
    /// Needs the ManageSettings permission and loaded configuration. The coordinator loads the
    /// current state from the credential store, AI key store and configuration service, and the
    /// dialog edits a copy of it. Cancelling leaves everything unchanged.
    /// </summary>
    private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.ManageSettings))
        {
            return;
        }

        if (_config?.Settings == null)
        {
            MessageBox.Show(
                Localizer.Get("Msg_ConfigLoadError_Text"),
                Localizer.Get("Caption_Error"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        var coordinator = new MainFormSettingsCoordinator(
            _gitHubCredentialStore,
            new AiApiKeyStore(_logger),
            new ConfigurationService(_logger));

        var currentState = coordinator.Load(_config, _license);
        LogSettingsDiagnostics(currentState);

        using var dialog = new SettingsDialog(currentState.AiFeatureLicensed);
        dialog.ApplyState(currentState);

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var updatedState = dialog.CaptureState();
        MainFormSettingsApplyResult result = coordinator.Apply(_config, updatedState);

        // A failed save is reported, but the code below still applies the edited values to the
        // panel and refreshes the menus.
        if (!result.SettingsSaved)
        {
            MessageBox.Show(
                this,
                Localizer.Get("Settings_SaveFailed"),
                Localizer.Get("Dialog_Settings_Title"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        if (_customizePanel != null)
        {
            _customizePanel.MaxAiSelections = updatedState.AiMaxSelectedNodes;
            _customizePanel.MinAiConfidencePercent = updatedState.AiMinConfidencePercent;
            // AI controls are shown only when the AI feature is both licensed and enabled.
            _customizePanel.AiControlsVisible = updatedState.AiFeatureLicensed && updatedState.AiEnabled;
        }

        if (result.ShowMissingGitHubCredentialsWarning)
        {
            MessageBox.Show(
                this,
                Localizer.Get("Settings_GitHub_MissingCredentialsWarning"),
                Localizer.Get("Dialog_Settings_Title"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        if (result.ShowMissingAiApiKeyWarning)
        {
            MessageBox.Show(
                this,
                Localizer.Get("Settings_Ai_MissingKeyWarning"),
                Localizer.Get("Dialog_Settings_Title"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        // The restart notice appears only when the language changed and the settings were actually
        // saved.
        if (result.LanguageChanged && result.SettingsSaved)
        {
            MessageBox.Show(
                this,
                Localizer.Get("Settings_Language_RestartRequired"),
                Localizer.Get("Dialog_Settings_Title"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        ApplyLicenseToModuleTabs();
        UpdateCustomizerAiMenuState();
        UpdateModuleMenuVisibility();
        UpdateGitHubMenuState();
    }

    /// <summary>
    /// Logs the expected settings, GitHub and AI key file paths with whether each exists. For the
    /// GitHub username, password, token, AI endpoint and API key it logs only whether a value is
    /// present, never the value itself. AI provider and model are logged as they are.
    /// </summary>
    private void LogSettingsDiagnostics(MainFormSettingsState state)
    {
        var platformBase = AppDataPaths.GetPlatformDefaultBaseDirectory();
        var localAppDataFolder = Path.Combine(platformBase, ConstantStrings.CompanyName, "LanneVio");
        using var currentIdentity = WindowsIdentity.GetCurrent();
        // If no Windows identity is returned, the environment user name is logged instead.
        var windowsIdentity = currentIdentity?.Name ?? Environment.UserName;
        var settingsPath = Path.Combine(localAppDataFolder, Filenames.SettingsFileName);
        var githubSecretsPath = Path.Combine(localAppDataFolder, Filenames.GitHubCredentialsFileName);
        var aiApiKeyPath = Path.Combine(localAppDataFolder, Filenames.AiApiKeyFileName);

        _logger.LogInformation(
            "Settings diagnostics: Identity='{Identity}', AppData='{AppData}', SettingsPath='{SettingsPath}', SettingsExists={SettingsExists}, GitHubSecretsPath='{GitHubPath}', GitHubSecretsExists={GitHubExists}, AiApiKeyPath='{AiApiKeyPath}', AiApiKeyExists={AiApiKeyExists}, GitHubAuthMode='{GitHubAuthMode}', GitHubUsernamePresent={GitHubUsernamePresent}, GitHubPasswordPresent={GitHubPasswordPresent}, GitHubTokenPresent={GitHubTokenPresent}, AiFeatureLicensed={AiFeatureLicensed}, AiEnabled={AiEnabled}, AiProvider='{AiProvider}', AiModel='{AiModel}', AiEndpointPresent={AiEndpointPresent}, AiApiKeyPresent={AiApiKeyPresent}",
            windowsIdentity,
            platformBase,
            settingsPath,
            File.Exists(settingsPath),
            githubSecretsPath,
            File.Exists(githubSecretsPath),
            aiApiKeyPath,
            File.Exists(aiApiKeyPath),
            state.GitHubAuthMode,
            !string.IsNullOrWhiteSpace(state.GitHubUsername),
            !string.IsNullOrWhiteSpace(state.GitHubPassword),
            !string.IsNullOrWhiteSpace(state.GitHubToken),
            state.AiFeatureLicensed,
            state.AiEnabled,
            state.AiProvider,
            state.AiModel,
            !string.IsNullOrWhiteSpace(state.AiEndpoint),
            !string.IsNullOrWhiteSpace(state.AiApiKey));
    }

    private void usageToolStripMenuItem_Click(object sender, EventArgs e)
    {
        try
        {
            string? htmlPath = null;

            // TwoLetterISOLanguageName can be "nb" or "no" for Norwegian; both select the
            // Norwegian file below.
            var uiLanguage = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            // The candidate order puts the UI language first, then _helpFileName, then the other
            // language. Both "nb" and "no" select the Norwegian file.
            var candidates = uiLanguage switch
            {
                "nb" or "no" => new[] { "usage.nb.html", _helpFileName, "usage.en.html" },
                "en" => new[] { "usage.en.html", _helpFileName, "usage.nb.html" },
                _ => new[] { _helpFileName, "usage.en.html", "usage.nb.html" },
            };

            // The directories are searched in this order, and within each one the candidates in
            // language order. A file in an earlier directory wins over a better language match in
            // a later one. For "nb" the first checks are docs_site/usage.nb.html,
            // docs_site/_helpFileName and docs_site/usage.en.html.
            var baseDirs = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "docs_site"),
                Path.Combine(AppContext.BaseDirectory, "docs"),
                Path.Combine(Application.StartupPath, "docs_site"),
                Path.Combine(Application.StartupPath, "docs"),
                Path.Combine(Environment.CurrentDirectory, "docs_site"),
                Path.Combine(Environment.CurrentDirectory, "docs"),
                Environment.CurrentDirectory,
            };

            for (var di = 0; di < baseDirs.Length; di++)
            {
                var dir = baseDirs[di];
                foreach (var fname in candidates)
                {
                    var candidate = Path.Combine(dir, fname);
                    try
                    {
                        if (File.Exists(candidate))
                        {
                            htmlPath = candidate;
                            break;
                        }
                    }
                    catch
                    {
                        // ignore invalid paths
                    }
                }

                if (!string.IsNullOrWhiteSpace(htmlPath))
                {
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(htmlPath))
            {
                MessageBox.Show(Localizer.Get("Msg_KanIkkeFinneHjelpefil"), Localizer.Get("Msg_FileNotFound"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // UseShellExecute opens the found HTML file with the system's default handler for that
            // file type.
            Process.Start(new ProcessStartInfo
            {
                FileName = htmlPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open local help file");
            MessageBox.Show(string.Format(Localizer.Get("Msg_OpenHelpFailed"), ex.Message), Localizer.Get("Caption_Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }



    }

    private void omToolStripMenuItem_Click(object sender, EventArgs e)
    {
        using var aboutBox = new AboutBox1(_license);
        aboutBox.ShowDialog();
    }

    /// <summary>
    /// Both link items open their configured URL through the shell, so the default browser handles
    /// it.
    /// </summary>
    private void rapportereFeilToolStripMenuItem_Click(object sender, EventArgs e)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = _urlReportingIssues,
            UseShellExecute = true
        });
    }

    private void åpneHjemmesideToolStripMenuItem_Click(object sender, EventArgs e)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = _applicationHomepage,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Children are collapsed before their parent, so the nodes stay collapsed when the branch is
    /// expanded again.
    /// </summary>
    private void toolStripMenuItem2_Click(object sender, EventArgs e)
    {
        // Collapse nested nodes recursively for the selected node
        void CollapseAll(System.Windows.Forms.TreeNode node)
        {
            foreach (System.Windows.Forms.TreeNode child in node.Nodes)
            {
                CollapseAll(child);
            }
            try
            {
                node.Collapse();
            }
            catch
            {
                // ignore
            }
        }

        var tree = _customizePanel?.RightTree;
        if (tree?.SelectedNode == null)
        {
            return;
        }
        CollapseAll(tree.SelectedNode);
    }

    /// <summary>
    /// After a confirmed removal, the viewer menu item stays enabled only while the tailored tree
    /// still has nodes.
    /// </summary>
    private void toolStripMenuItem3_Click(object sender, EventArgs e)
    {
        if (_customizePanel == null)
        {
            return;
        }

        if (_customizePanel.RightTree.Nodes.Count > 0)
        {
            RemoveSelectedNodeWithConfirmation(_customizePanel.RightTree, true);
            visIViewerToolStripMenuItem.Enabled = _customizePanel.RightTree.Nodes.Count > 0;
        }
    }

    /// <summary>
    /// Removes from the master tree without confirmation and without changing the unsaved flag.
    /// </summary>
    private void removeToolStripMenuItem_Click(object sender, EventArgs e)
    {
        if (_customizePanel == null)
        {
            return;
        }

        _customizePanel.LeftTree.SelectedNode?.Remove();
    }

    private void toolStripMenuItem9_Click(object sender, EventArgs e)
    {
        AddSelectedLeftNodeToTailored();
    }

    // Core method to copy selected left node into tailored tree
    private bool AddSelectedLeftNodeToTailored()
    {
        // Returns false when there is no panel or no selection, so callers can tell whether
        // anything was added. When selectedNode is non-null it came from the panel, so the panel
        // is non-null below.
        TreeNode? selectedNode = _customizePanel?.LeftTree.SelectedNode;
        if (selectedNode == null)
        {
            return false;
        }

        _customizePanel!.AddToRightTree(selectedNode);
        UpdateRightSideDerivedUi();

        return true;
    }

    /// <summary>
    /// When no node is selected or the user does not confirm, nothing changes.
    /// </summary>
    private void RemoveSelectedNodeWithConfirmation(TreeView treeView, bool indicateNotSaved)
    {
        if (treeView.SelectedNode == null) return;

        TreeNode selectedNode = treeView.SelectedNode;

        // Bekreftelse
        if (MessageBox.Show(string.Format(Localizer.Get("Msg_AreYouSureYouWantToDelete"), selectedNode.Text),
                            Localizer.Get("Msg_ConfirmDeletion"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        // Hvis noden har en forelder, fjern den fra foreldrens samling
        if (selectedNode.Parent != null)
        {
            TreeNode parentNode = selectedNode.Parent;
            parentNode.Nodes.Remove(selectedNode);

            // Hvis foreldrenoden ikke har flere barn, fjern foreldrenoden fra foreldreren
            if (parentNode.Nodes.Count == 0)
            {
                // Only one level is pruned. Removing the last highlight of a job drops the emptied
                // highlights node, but not the job if it has other children.
                parentNode.Remove();
            }
        }
        else
        {
            // Hvis noden er toppnivå, fjern den fra treeView
            selectedNode.Remove();
        }

        // Angi fileNotSaved
        if (indicateNotSaved)
        {
            // The unsaved flag is set only while nodes remain; an emptied tree counts as having
            // nothing to save.
            SetFileNotSaved(treeView.Nodes.Count > 0);
        }
    }

    private async void toolStripMenuItem8_Click(object sender, EventArgs e)
    {
        await SaveTreeToFileAsync(_customizePanel?.RightTree);
    }

    /// <summary>
    /// Runs the whole export through RunFileOperationAsync with its cancellation token. Returning
    /// without a message covers a missing permission, a null tree, a dialog cancel and an
    /// unlicensed module.
    /// </summary>
    private async Task SaveTreeToFileAsync(TreeView? sourceTree)
    {
        await RunFileOperationAsync(async cancellationToken =>
        {
            try
            {
                if (!RequirePermission(ResolveSavePermissionForActiveResume()))
                {
                    return;
                }

                if (sourceTree == null)
                {
                    return;
                }

                if (sourceTree.Nodes.Count == 0)
                {
                    MessageBox.Show(Localizer.Get("Msg_CustomCVEmptySave"), Localizer.Get("Msg_SaveError"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                using var sfd = new SaveFileDialog();
                sfd.Title = Localizer.Get("Title_SaveFile");
                sfd.Filter = BuildFilterStringSaveFile();
                sfd.DefaultExt = "json";
                sfd.AddExtension = true;
                // The default file name is built from the current local time to the minute.
                sfd.FileName = $"export_{DateTime.Now:yyyyMMdd_HHmm}.json";

                if (sfd.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                // This JSON is captured before any await, so it can be compared with the tree
                // after writing.
                var baseJson = ConvertTreeViewChildrenForFile(sourceTree);

                var selectedFormat = TryGetSelectedFormat("export", sfd.FilterIndex);
                var filterSegments = sfd.Filter.Split('|');
                // The filter string alternates description and pattern, and FilterIndex starts at
                // 1. So (FilterIndex - 1) * 2 picks the description: FilterIndex 2 gives segment
                // 2.
                var selectedFilter = filterSegments[(sfd.FilterIndex - 1) * 2];
                var kindFromFilter = DetectExportKindFromFilter(selectedFilter);
                // The export counts as JSON Resume when either the plugin format id is
                // "jsonresume" or the filter text shows that kind.
                var isJsonResumeExport = selectedFormat?.Format.Id?.Equals("jsonresume", StringComparison.OrdinalIgnoreCase) == true
                    || kindFromFilter == ExportKind.JsonResume;
                string? convertedContent = null;

                if (selectedFormat != null)
                {
                    convertedContent = await TryExportWithPluginAsync(baseJson, selectedFormat, cancellationToken);
                }

                // The built-in converter is the fallback only for the JSON Resume kind. Any other
                // kind with no plugin result stays null and ends in the error message below.
                if (string.IsNullOrWhiteSpace(convertedContent))
                {
                    convertedContent = kindFromFilter == ExportKind.JsonResume
                        ? await ResumeFileWorkflow.RunAsync(() => Task.FromResult(Converters.ConvertAndValidateJsonResumeFormat(baseJson)), cancellationToken)
                        : null;
                }

                // The token is checked after the conversions, so a cancel during them stops here
                // before any further dialog or write.
                cancellationToken.ThrowIfCancellationRequested();

                if (selectedFormat != null && !IsModuleLicensed(selectedFormat.Module))
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(convertedContent))
                {
                    MessageBox.Show(Localizer.Get("Msg_ExportFailedOrIsEmpty"), Localizer.Get("Caption_Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Generated-content metadata is added only for the tailored tree and only when it
                // holds AI content.
                if (ReferenceEquals(sourceTree, _customizePanel?.RightTree) &&
                    _customizePanel?.HasAiGeneratedContent == true)
                {
                    convertedContent = AiOperationMessageFormatter.TryAddGeneratedContentMetadata(convertedContent);
                }

                if (isJsonResumeExport && !TryValidateJsonResumeExport(convertedContent))
                {
                    return;
                }

                var saveSucceeded = await WriteToFileAsync(convertedContent, sfd.FileName, cancellationToken);

                // The tree may have been disposed while writing. The unsaved flag is cleared only
                // when the re-serialized tree equals the exported JSON exactly, so edits made
                // during the write keep it set.
                if (saveSucceeded && !sourceTree.IsDisposed)
                {
                    var changedSinceExport = !string.Equals(baseJson, ConvertTreeViewChildrenForFile(sourceTree), StringComparison.Ordinal);
                    if (!changedSinceExport)
                    {
                        SetFileNotSaved(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes on to RunFileOperationAsync instead of showing the error
                // dialog.
                throw;
            }
            catch (Exception ex)
            {
                // A failure that happens after cancellation was requested becomes a cancellation,
                // not an error dialog.
                cancellationToken.ThrowIfCancellationRequested();
                _logger.LogError(ex, "Export failed");
                MessageBox.Show(Localizer.Get("Msg_ExportFailedOrIsEmpty"), Localizer.Get("Caption_Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        });
    }

    /// <summary>Exports through the export handler of the chosen modules.json format; null when none serves it.</summary>
    private async Task<string?> TryExportWithPluginAsync(string json, ModuleFormatInfo format, CancellationToken cancellationToken)
    {
        // The handler is looked up by the format id. No handler gives null, and the caller then
        // falls back to the built-in converter.
        var handler = _resumeFormatHandlers.FindExportHandler(format.Format.Id);
        return handler is null ? null : await ResumeFileWorkflow.ExportAsync(handler, json, cancellationToken);
    }

    private bool TryValidateJsonResumeExport(string json)
    {
        var validation = _jsonValidationHelper.ValidateSchema(json);
        if (validation.IsValid)
        {
            return true;
        }

        // The error dialog shows the validation report followed by the full exported JSON.
        var errorText = BuildValidationReport(validation);
        MessageBox.Show(
            string.Format(Localizer.Get("Converter_ValidationFailedFormat"), errorText, json),
            Localizer.Get("Caption_Error"),
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);

        return false;
    }

    /// <summary>
    /// Returns an empty string when Errors is null; otherwise one line per error.
    /// </summary>
    private static string BuildValidationReport(SchemaValidationResult result)
    {
        var errors = result.Errors;
        if (errors == null)
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder();
        foreach (var err in errors)
        {
            // Path and Message are read by reflection, so any error type with those properties
            // works. When both are blank, the error's ToString is used instead.
            var path = err.GetType().GetProperty("Path")?.GetValue(err)?.ToString();
            var message = err.GetType().GetProperty("Message")?.GetValue(err)?.ToString();
            sb.AppendLine(string.IsNullOrWhiteSpace(path) && string.IsNullOrWhiteSpace(message)
                ? err.ToString()
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, Localizer.Get("Converter_ValidationErrorLineFormat"), path, message));
        }

        return sb.ToString();
    }
}
