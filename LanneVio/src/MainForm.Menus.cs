/*
 * Builds and wires the main form's module menus, the administration menu and the multi-user status
 * labels, and handles the module menu clicks. Most Ensure methods can be run more than once: they
 * add an item only when its collection lacks it, and they detach each Click handler before
 * attaching it again so repeated calls never stack handlers. EnsureCustomizerMenu moves the resume
 * submenus to the top of Customizer and appends a separator and Exit.
 * EnsureMultiUserCustomizerMenu and EnsureAICustomizerMenu place their items relative to that
 * separator and Exit, so their result depends on which of these runs first. The click handlers
 * load panels on demand, check credentials or permissions, and report progress through
 * SetGeneralStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanneVio.GitHub;
using LanneVio.Shared;
using LanneVio;
using LanneVio.Converter;
using LanneVio.Licensing;
using LanneVio.Modules.Customizer;
using LanneVio.Modules.Validator;
using LanneVio.Persistence;
using LanneVio.MyApplication;
using LanneVio.Platform;
using LanneVio.Validator;
using LanneVio.ViewerHost;
using LanneVio.Modules.Cognitive;
using LanneVio.SharedResources;
using LanneVio.Updater;
using ProjectHelios.ClientSdk;
using LanneVio.Importer;
using LanneVio.Abstractions;
using LanneVio.Ai;

namespace LanneVio;

public partial class MainForm
{
    /// <summary>
    /// Gathers the create, open and save resume items under the multi-user submenu and places that
    /// submenu in Customizer. It ends by calling UpdateMultiUserMenuState so the item states match
    /// the current session.
    /// </summary>
    private void EnsureMultiUserCustomizerMenu()
    {
        if (_customizerToolStripMenuItem is null)
        {
            return;
        }

        // Detaches the three items from the resume and licence menus first, so they show only
        // under the multi-user submenu whichever menu held them before.
        if (toolStripMenuItem1 is not null)
        {
            toolStripMenuItem1.DropDownItems.Remove(_multiUserCreateResumeToolStripMenuItem);
            toolStripMenuItem1.DropDownItems.Remove(_multiUserOpenResumeToolStripMenuItem);
            toolStripMenuItem1.DropDownItems.Remove(_multiUserSaveResumeToolStripMenuItem);
        }

        if (lisensToolStripMenuItem is not null)
        {
            lisensToolStripMenuItem.DropDownItems.Remove(_multiUserCreateResumeToolStripMenuItem);
            lisensToolStripMenuItem.DropDownItems.Remove(_multiUserOpenResumeToolStripMenuItem);
            lisensToolStripMenuItem.DropDownItems.Remove(_multiUserSaveResumeToolStripMenuItem);
        }

        // Clearing and re-adding keeps the submenu at exactly these three items in this order on
        // every call.
        _multiUserToolStripMenuItem.DropDownItems.Clear();
        _multiUserToolStripMenuItem.DropDownItems.Add(_multiUserCreateResumeToolStripMenuItem);
        _multiUserToolStripMenuItem.DropDownItems.Add(_multiUserOpenResumeToolStripMenuItem);
        _multiUserToolStripMenuItem.DropDownItems.Add(_multiUserSaveResumeToolStripMenuItem);

        if (!_customizerToolStripMenuItem.DropDownItems.Contains(_multiUserToolStripMenuItem))
        {
            // Puts the submenu just above the separator that precedes Customizer's Exit. If
            // EnsureCustomizerMenu has not yet added that separator, IndexOf returns -1 and the
            // submenu is appended at the end.
            var separatorIndex = _customizerToolStripMenuItem.DropDownItems.IndexOf(_moduleMenuSeparator2);
            if (separatorIndex < 0)
            {
                _customizerToolStripMenuItem.DropDownItems.Add(_multiUserToolStripMenuItem);
            }
            else
            {
                _customizerToolStripMenuItem.DropDownItems.Insert(separatorIndex, _multiUserToolStripMenuItem);
            }
        }

        _multiUserCreateResumeToolStripMenuItem.Click -= MultiUserCreateResumeToolStripMenuItem_Click;
        _multiUserCreateResumeToolStripMenuItem.Click += MultiUserCreateResumeToolStripMenuItem_Click;

        _multiUserOpenResumeToolStripMenuItem.Click -= MultiUserOpenResumeToolStripMenuItem_Click;
        _multiUserOpenResumeToolStripMenuItem.Click += MultiUserOpenResumeToolStripMenuItem_Click;

        _multiUserSaveResumeToolStripMenuItem.Click -= MultiUserSaveResumeToolStripMenuItem_Click;
        _multiUserSaveResumeToolStripMenuItem.Click += MultiUserSaveResumeToolStripMenuItem_Click;

        UpdateMultiUserMenuState();
    }

    /// <summary>
    /// Adds the user administration item under the Administration top menu and puts that menu on
    /// the strip once.
    /// </summary>
    private void EnsureUserAdministrationTopMenu()
    {
        if (menuStrip1 is null)
        {
            return;
        }

        if (!_administrationToolStripMenuItem.DropDownItems.Contains(_userAdministrationToolStripMenuItem))
        {
            _administrationToolStripMenuItem.DropDownItems.Add(_userAdministrationToolStripMenuItem);
        }

        if (!menuStrip1.Items.Contains(_administrationToolStripMenuItem))
        {
            // Inserting at the Help menu's index places Administration just before Help, so Help
            // keeps its place after it. Example: with Help at index 5, Administration takes index
            // 5 and Help moves to 6. If Help is missing, Administration is appended.
            var helpIndex = menuStrip1.Items.IndexOf(hjelpToolStripMenuItem);
            if (helpIndex < 0)
            {
                menuStrip1.Items.Add(_administrationToolStripMenuItem);
            }
            else
            {
                menuStrip1.Items.Insert(helpIndex, _administrationToolStripMenuItem);
            }
        }

        _userAdministrationToolStripMenuItem.Click -= UserAdministrationToolStripMenuItem_Click;
        _userAdministrationToolStripMenuItem.Click += UserAdministrationToolStripMenuItem_Click;
    }

    /// <summary>
    /// Puts the multi-user label and the active resume label at the start of the status strip and
    /// hides both.
    /// </summary>
    private void EnsureMultiUserStatusIndicator()
    {
        if (statusStrip1 is null)
        {
            return;
        }

        if (!statusStrip1.Items.Contains(_multiUserStatusLabel))
        {
            // Index 0 and index 1 keep the multi-user label first and the active resume label
            // right after it.
            statusStrip1.Items.Insert(0, _multiUserStatusLabel);
        }

        if (!statusStrip1.Items.Contains(_activeResumeStatusLabel))
        {
            statusStrip1.Items.Insert(1, _activeResumeStatusLabel);
        }

        _multiUserStatusLabel.BorderSides = ToolStripStatusLabelBorderSides.All;
        _multiUserStatusLabel.DisplayStyle = ToolStripItemDisplayStyle.Text;
        _multiUserStatusLabel.Name = nameof(_multiUserStatusLabel);
        // Available is reset to false on every call, so calling this method again hides labels
        // that other code has shown.
        _multiUserStatusLabel.Available = false;
        _activeResumeStatusLabel.BorderSides = ToolStripStatusLabelBorderSides.All;
        _activeResumeStatusLabel.DisplayStyle = ToolStripItemDisplayStyle.Text;
        _activeResumeStatusLabel.Name = nameof(_activeResumeStatusLabel);
        _activeResumeStatusLabel.Available = false;
    }

    /// <summary>
    /// Adds the AI job-ad and extraction items to Customizer and wires them. It ends by calling
    /// UpdateCustomizerAiMenuState.
    /// </summary>
    private void EnsureAICustomizerMenu()
    {
        if (menuStrip1 is null || _customizerToolStripMenuItem is null)
        {
            return;
        }

        // Only the job-ad open item is checked, so all five items are inserted together as one
        // group or not at all.
        if (!_customizerToolStripMenuItem.DropDownItems.Contains(_aiCustomizerJobAdOpenToolStripMenuItem))
        {
            // Insert AI items just before the final Exit item so the Exit remains last.
            var insertAt = Math.Max(0, _customizerToolStripMenuItem.DropDownItems.Count - 1);
            // Example: with six items and Exit at index 5, insertAt is 5, the new items take
            // indexes 5 to 9 and Exit moves to 10. On an empty menu Math.Max keeps insertAt at 0.
            _customizerToolStripMenuItem.DropDownItems.Insert(insertAt, _aiCustomizerJobAdOpenToolStripMenuItem);
            _customizerToolStripMenuItem.DropDownItems.Insert(insertAt + 1, _aiCustomizerJobAdReadFromUrlToolStripMenuItem);
            _customizerToolStripMenuItem.DropDownItems.Insert(insertAt + 2, _aiCustomizerExtractSeparator);
            _customizerToolStripMenuItem.DropDownItems.Insert(insertAt + 3, _aiCustomizerExtractToolStripMenuItem);
            _customizerToolStripMenuItem.DropDownItems.Insert(insertAt + 4, _aiCustomizerExitSeparator);
        }

        _aiCustomizerExtractToolStripMenuItem.Click -= AICustomizerExtractMenuItem_Click;
        _aiCustomizerExtractToolStripMenuItem.Click += AICustomizerExtractMenuItem_Click;
        _aiCustomizerJobAdOpenToolStripMenuItem.Click -= AICustomizerJobAdOpenMenuItem_Click;
        _aiCustomizerJobAdOpenToolStripMenuItem.Click += AICustomizerJobAdOpenMenuItem_Click;
        _aiCustomizerJobAdReadFromUrlToolStripMenuItem.Click -= AICustomizerJobAdReadFromUrlMenuItem_Click;
        _aiCustomizerJobAdReadFromUrlToolStripMenuItem.Click += AICustomizerJobAdReadFromUrlMenuItem_Click;
        UpdateCustomizerAiMenuState();
    }

    /// <summary>
    /// Creates the AI-assisted CV manipulator top menu with open, GitHub read, execute, separator
    /// and Exit, and leaves it hidden.
    /// </summary>
    private void EnsureAiAssistedCvManipulatorMenu()
    {
        if (menuStrip1 is null)
        {
            return;
        }

        if (!menuStrip1.Items.Contains(_aiAssistedCvManipulatorToolStripMenuItem))
        {
            // MenuStripOrderHelper.ResolveModuleInsertIndex decides where module menus go on the
            // strip. This menu is inserted only when it is not already there.
            var insertAt = MenuStripOrderHelper.ResolveModuleInsertIndex(menuStrip1);
            menuStrip1.Items.Insert(insertAt, _aiAssistedCvManipulatorToolStripMenuItem);
        }

        // Open, GitHub read and execute are added as a group, guarded only by the execute item.
        if (!_aiAssistedCvManipulatorToolStripMenuItem.DropDownItems.Contains(_aiAssistedCvManipulatorExecuteToolStripMenuItem))
        {
            _aiAssistedCvManipulatorToolStripMenuItem.DropDownItems.Add(_aiAssistedCvManipulatorOpenToolStripMenuItem);
            _aiAssistedCvManipulatorToolStripMenuItem.DropDownItems.Add(_aiAssistedCvManipulatorReadFromGitHubToolStripMenuItem);
            _aiAssistedCvManipulatorToolStripMenuItem.DropDownItems.Add(_aiAssistedCvManipulatorExecuteToolStripMenuItem);
        }

        if (!_aiAssistedCvManipulatorToolStripMenuItem.DropDownItems.Contains(_moduleMenuSeparator4))
        {
            _aiAssistedCvManipulatorToolStripMenuItem.DropDownItems.Add(_moduleMenuSeparator4);
        }

        if (!_aiAssistedCvManipulatorToolStripMenuItem.DropDownItems.Contains(_aiAssistedCvManipulatorExitToolStripMenuItem))
        {
            _aiAssistedCvManipulatorToolStripMenuItem.DropDownItems.Add(_aiAssistedCvManipulatorExitToolStripMenuItem);
        }

        _aiAssistedCvManipulatorOpenToolStripMenuItem.Click -= AiAssistedCvManipulatorOpenMenuItem_Click;
        _aiAssistedCvManipulatorOpenToolStripMenuItem.Click += AiAssistedCvManipulatorOpenMenuItem_Click;
        _aiAssistedCvManipulatorReadFromGitHubToolStripMenuItem.Click -= AiAssistedCvManipulatorReadFromGitHubMenuItem_Click;
        _aiAssistedCvManipulatorReadFromGitHubToolStripMenuItem.Click += AiAssistedCvManipulatorReadFromGitHubMenuItem_Click;
        _aiAssistedCvManipulatorExecuteToolStripMenuItem.Click -= AiAssistedCvManipulatorExecuteMenuItem_Click;
        _aiAssistedCvManipulatorExecuteToolStripMenuItem.Click += AiAssistedCvManipulatorExecuteMenuItem_Click;
        _aiAssistedCvManipulatorExitToolStripMenuItem.Click -= ModuleExitMenuItem_Click;
        _aiAssistedCvManipulatorExitToolStripMenuItem.Click += ModuleExitMenuItem_Click;
        // The menu is hidden on every call, so other code must make it visible when the module is
        // in use.
        _aiAssistedCvManipulatorToolStripMenuItem.Visible = false;
    }

    /// <summary>
    /// Builds the hidden Customizer top menu: the two resume submenus first, then the other items,
    /// then a separator and Exit at the end.
    /// </summary>
    private void EnsureCustomizerMenu()
    {
        if (menuStrip1 is null)
        {
            return;
        }

        if (!menuStrip1.Items.Contains(_customizerToolStripMenuItem))
        {
            var insertAt = MenuStripOrderHelper.ResolveModuleInsertIndex(menuStrip1);
            menuStrip1.Items.Insert(insertAt, _customizerToolStripMenuItem);
        }

        // Moving the resume submenus puts them at indexes 0 and 1. The GitHub read item is then
        // added inside the first of them.
        MoveResumeMenusToCustomizerMenu();
        EnsureCustomizeMasterdataMenuItems();

        // The separator and Exit are appended after the other items, so they come last only if
        // they are added before anything else is appended.
        if (!_customizerToolStripMenuItem.DropDownItems.Contains(_moduleMenuSeparator2))
        {
            _customizerToolStripMenuItem.DropDownItems.Add(_moduleMenuSeparator2);
        }

        if (!_customizerToolStripMenuItem.DropDownItems.Contains(_customizerExitToolStripMenuItem))
        {
            _customizerToolStripMenuItem.DropDownItems.Add(_customizerExitToolStripMenuItem);
        }

        _customizerReadFromGitHubToolStripMenuItem.Click -= CustomizerReadFromGitHubMenuItem_Click;
        _customizerReadFromGitHubToolStripMenuItem.Click += CustomizerReadFromGitHubMenuItem_Click;
        _customizerExitToolStripMenuItem.Click -= ModuleExitMenuItem_Click;
        _customizerExitToolStripMenuItem.Click += ModuleExitMenuItem_Click;
        _customizerToolStripMenuItem.Visible = false;
    }

    /// <summary>
    /// Adds the GitHub read item to toolStripMenuItem4 right after its open item, or at the top
    /// when there is no open item. Unlike the other methods, it has no null check on
    /// toolStripMenuItem4.
    /// </summary>
    private void EnsureCustomizeMasterdataMenuItems()
    {
        if (!toolStripMenuItem4.DropDownItems.Contains(_customizerReadFromGitHubToolStripMenuItem))
        {
            var openIndex = toolStripMenuItem4.DropDownItems.IndexOf(openToolStripMenuItem);
            if (openIndex >= 0)
            {
                toolStripMenuItem4.DropDownItems.Insert(openIndex + 1, _customizerReadFromGitHubToolStripMenuItem);
            }
            else
            {
                toolStripMenuItem4.DropDownItems.Insert(0, _customizerReadFromGitHubToolStripMenuItem);
            }
        }
    }

    /// <summary>
    /// Moves the validation menu to the module position on every call and gives it a separator and
    /// Exit.
    /// </summary>
    private void EnsureValidationMenuPlacement()
    {
        if (menuStrip1 is null || validationToolStripMenuItem is null)
        {
            return;
        }

        // Unlike the other module menus, this one is always removed and inserted again. The index
        // is then worked out from a strip that does not contain the menu, so each call moves it to
        // the current module position.
        if (menuStrip1.Items.Contains(validationToolStripMenuItem))
        {
            menuStrip1.Items.Remove(validationToolStripMenuItem);
        }

        var insertAt = MenuStripOrderHelper.ResolveModuleInsertIndex(menuStrip1);
        menuStrip1.Items.Insert(insertAt, validationToolStripMenuItem);

        if (!validationToolStripMenuItem.DropDownItems.Contains(_moduleMenuSeparator5))
        {
            validationToolStripMenuItem.DropDownItems.Add(_moduleMenuSeparator5);
        }

        if (!validationToolStripMenuItem.DropDownItems.Contains(_validationExitToolStripMenuItem))
        {
            validationToolStripMenuItem.DropDownItems.Add(_validationExitToolStripMenuItem);
        }

        _validationExitToolStripMenuItem.Click -= ModuleExitMenuItem_Click;
        _validationExitToolStripMenuItem.Click += ModuleExitMenuItem_Click;
    }

    /// <summary>
    /// Takes the two resume submenus out of the resume menu and puts them at the top of Customizer.
    /// </summary>
    private void MoveResumeMenusToCustomizerMenu()
    {
        // Each submenu is removed from the resume menu, or else from Customizer. Either way it
        // ends up in neither, so the inserts below run on each call and move both submenus back to
        // the top even if other items were inserted ahead of them.
        if (toolStripMenuItem1.DropDownItems.Contains(toolStripMenuItem4))
        {
            toolStripMenuItem1.DropDownItems.Remove(toolStripMenuItem4);
        }
        else
        {
            _customizerToolStripMenuItem.DropDownItems.Remove(toolStripMenuItem4);
        }

        if (toolStripMenuItem1.DropDownItems.Contains(toolStripMenuItem6))
        {
            toolStripMenuItem1.DropDownItems.Remove(toolStripMenuItem6);
        }
        else
        {
            _customizerToolStripMenuItem.DropDownItems.Remove(toolStripMenuItem6);
        }

        // Keep both menus at the top of Customizer, in this exact order:
        // 1) toolStripMenuItem4, 2) toolStripMenuItem6
        if (!_customizerToolStripMenuItem.DropDownItems.Contains(toolStripMenuItem4))
        {
            // Inserting item4 first means there is always an item at index 0 when item6 is
            // inserted at index 1.
            _customizerToolStripMenuItem.DropDownItems.Insert(0, toolStripMenuItem4);
        }

        if (!_customizerToolStripMenuItem.DropDownItems.Contains(toolStripMenuItem6))
        {
            _customizerToolStripMenuItem.DropDownItems.Insert(1, toolStripMenuItem6);
        }

        NormalizeResumeMenuSeparators();
    }

    /// <summary>
    /// Removes separators from the start and the end of the resume menu. Moving items out can leave
    /// them stranded there. Separators in the middle are kept. The Count checks stop both loops on
    /// an empty menu.
    /// </summary>
    private void NormalizeResumeMenuSeparators()
    {
        while (toolStripMenuItem1.DropDownItems.Count > 0
               && toolStripMenuItem1.DropDownItems[0] is ToolStripSeparator)
        {
            toolStripMenuItem1.DropDownItems.RemoveAt(0);
        }

        while (toolStripMenuItem1.DropDownItems.Count > 0
               && toolStripMenuItem1.DropDownItems[^1] is ToolStripSeparator)
        {
            toolStripMenuItem1.DropDownItems.RemoveAt(toolStripMenuItem1.DropDownItems.Count - 1);
        }
    }

    /// <summary>
    /// Removes the resume menu from the top strip when it is there. It does nothing when the strip
    /// is null.
    /// </summary>
    private void RemoveResumeMenu()
    {
        if (menuStrip1 is null)
        {
            return;
        }

        if (menuStrip1.Items.Contains(toolStripMenuItem1))
        {
            menuStrip1.Items.Remove(toolStripMenuItem1);
        }
    }

    /// <summary>
    /// Shared by every module Exit item. It closes the whole main form, not only the module.
    /// </summary>
    private void ModuleExitMenuItem_Click(object? sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Loads the CV manipulator panel if needed, lets the user pick a file, and puts the file's
    /// whole text into the panel's source.
    /// </summary>
    private void AiAssistedCvManipulatorOpenMenuItem_Click(object? sender, EventArgs e)
    {
        // Returns without doing anything if the panel could not be loaded or is still null after
        // loading.
        if (!EnsureAiAssistedCvManipulatorPanelLoaded()
            || _aiAssistedCvManipulatorPanel is null)
        {
            return;
        }

        using var dialog = new OpenFileDialog
        {
            Title = Localizer.Get("Title_OpenFileDialog"),
            Filter = Localizer.Get("AiCvManipulator_SaveFileFilter"),
            Multiselect = false,
            CheckFileExists = true,
            CheckPathExists = true
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // If the read fails, the message box shows the error and the status and source text
            // stay as they were.
            _aiAssistedCvManipulatorPanel.SourceText = File.ReadAllText(dialog.FileName);
            SetGeneralStatus(WorkflowGuidance.AfterAiCvManipulatorSourceLoaded(), 0);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                string.Format(Localizer.Get("Msg_ReadingFileFailed"), exception.Message),
                Localizer.Get("Caption_ReadFailed"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs the CV manipulator panel's operation once the panel is loaded. It returns without doing
    /// anything if the panel could not be loaded.
    /// </summary>
    private async void AiAssistedCvManipulatorExecuteMenuItem_Click(object? sender, EventArgs e)
    {
        if (!EnsureAiAssistedCvManipulatorPanelLoaded()
            || _aiAssistedCvManipulatorPanel is null)
        {
            return;
        }

        await _aiAssistedCvManipulatorPanel.ExecuteAsync();
    }

    /// <summary>
    /// Reads a resume as JSON from GitHub into the CV manipulator's source text.
    /// </summary>
    private async void AiAssistedCvManipulatorReadFromGitHubMenuItem_Click(object? sender, EventArgs e)
    {
        // Credentials are checked before the panel is loaded, so a user without credentials never
        // loads the panel.
        if (!HasGitHubCredentials())
        {
            return;
        }

        if (!EnsureAiAssistedCvManipulatorPanelLoaded()
            || _aiAssistedCvManipulatorPanel is null)
        {
            return;
        }

        // The busy cursor stays on until the method returns, across the GitHub browse and read.
        using var busyScope = new BusyCursorScope(this);
        var json = await BrowseAndTryReadResumeFromGitHubAsync();
        // A null or blank result means nothing was read, so the current source text is kept and
        // the status is not changed.
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        _aiAssistedCvManipulatorPanel.SourceText = json;
        SetGeneralStatus(WorkflowGuidance.AfterAiCvManipulatorSourceLoaded(), 0);
    }

    private async void CustomizerReadFromGitHubMenuItem_Click(object? sender, EventArgs e)
    {
        await ReadCustomizerFromGitHubAsync();
    }

    /// <summary>
    /// Reads a resume from GitHub into the customize view inside RunFileOperationAsync, which
    /// supplies the cancellation token for the read.
    /// </summary>
    private async Task ReadCustomizerFromGitHubAsync()
    {
        if (!HasGitHubCredentials())
        {
            return;
        }

        await RunFileOperationAsync(async cancellationToken =>
        {
            var json = await BrowseAndTryReadResumeFromGitHubAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            // The value "github" is passed to TryApplyResumeJsonToCustomize as the source of the
            // JSON. When applying fails, the derived UI is not updated and the tab does not
            // change.
            if (!TryApplyResumeJsonToCustomize(json, "github"))
            {
                return;
            }

            // After a successful apply, the left-side derived UI is refreshed before the customize
            // tab is forced forward.
            UpdateLeftSideDerivedUi();
            ForceCustomizeTab();
        });
    }

    /// <summary>
    /// A handler shared by several items that picks its action by sender. The job-ad item goes to
    /// the job-ad handler, and any other sender opens a resume file.
    /// </summary>
    private async void AICustomizerSourceOpenMenuItem_Click(object? sender, EventArgs e)
    {
        if (sender == _aiCustomizerJobAdOpenToolStripMenuItem)
        {
            AICustomizerJobAdOpenMenuItem_Click(sender, e);
            return;
        }

        await OpenResumeFileAsync();
    }

    private async void AICustomizerSourceReadFromGitHubMenuItem_Click(object? sender, EventArgs e)
    {
        await ReadCustomizerFromGitHubAsync();
    }

    /// <summary>
    /// EnsureCustomizePanel is followed by a null check because the panel can still be null
    /// afterwards. In that case nothing is shown.
    /// </summary>
    private async void AICustomizerSourceViewMenuItem_Click(object? sender, EventArgs e)
    {
        EnsureCustomizePanel();
        if (_customizePanel is not null)
        {
            await VisDersomNoderEksisterer(_customizePanel.LeftTree);
        }
    }

    /// <summary>
    /// The save permission is worked out for the active resume and checked before the panel is
    /// created. The tailored right-hand tree is saved.
    /// </summary>
    private async void AICustomizerTailoredSaveMenuItem_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(ResolveSavePermissionForActiveResume()))
        {
            return;
        }

        EnsureCustomizePanel();
        // The null-conditional passes null to SaveTreeToFileAsync when the panel could not be
        // created.
        await SaveTreeToFileAsync(_customizePanel?.RightTree);
    }

    private async void AICustomizerTailoredViewMenuItem_Click(object? sender, EventArgs e)
    {
        EnsureCustomizePanel();
        if (_customizePanel is not null)
        {
            await VisDersomNoderEksisterer(_customizePanel.RightTree);
        }
    }

    /// <summary>
    /// Runs AI extraction on the customize panel. The completion guidance is shown only when
    /// RunAiExtractionAsync returns true.
    /// </summary>
    private async void AICustomizerExtractMenuItem_Click(object? sender, EventArgs e)
    {
        EnsureCustomizePanel();
        if (_customizePanel is null)
        {
            return;
        }

        var started = await _customizePanel.RunAiExtractionAsync();
        if (started)
        {
            SetGeneralStatus(WorkflowGuidance.AfterAiCustomizerExtractionCompleted(), 0);
        }
    }
}
