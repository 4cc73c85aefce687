/*
 * Keeps the main form's menus, tab order and status bar in step with which tabs exist, which tab
 * is selected, the loaded settings and the license. UpdateViewMenuModules rebuilds the View
 * drop-down from the tab pages present and then calls UpdateModuleMenuVisibility. That method
 * shows the module menu that belongs to the selected tab and refreshes the AI and GitHub item
 * states inside those menus. EnsurePreferredTabOrder uses MoveTabToIndex to put tabPage1 first and
 * the validation tab after it. SetGeneralStatus and OnStatusResetTimerTick share _statusResetTimer
 * so that a status message reverts to the ready text after a delay. ApplyLocalization sets menu
 * and tab texts and shortcut keys from Shared.Localizer.
 */
using System;
using System.Windows.Forms;
using LanneVio.Abstractions;

namespace LanneVio
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the View drop-down from scratch on every call, so it can be called again after
        /// tabs are added, removed or selected. Module entries come first, each checked if its tab
        /// is selected at build time, followed by the fixed viewer, style and settings items.
        /// </summary>
        private void UpdateViewMenuModules()
        {
            // Nothing is cleared when either control is null, so the existing drop-down items stay
            // as they were.
            if (visToolStripMenuItem1 == null || tabControl1 == null)
            {
                return;
            }

            // Clearing first keeps repeated calls from stacking duplicate entries. It also removes
            // the fixed items, which is why they are added again at the end.
            visToolStripMenuItem1.DropDownItems.Clear();

            // The validation entry is added whenever the page object exists, without checking that
            // the page is in tabControl1. Its Click goes through OpenValidationTab instead of only
            // selecting the page.
            if (_validationTabPage != null)
            {
                // The caption is looked up by key on every rebuild, so it follows the current
                // language.
                var validationMenuItem = new ToolStripMenuItem(Shared.Localizer.Get("Menu_View_Validation"))
                {
                    Checked = tabControl1.SelectedTab == _validationTabPage
                };
                validationMenuItem.Click += (_, _) => OpenValidationTab();
                visToolStripMenuItem1.DropDownItems.Add(validationMenuItem);
            }

            // The AI manipulator entry appears only when that page is both created and currently
            // in the tab control, and it is placed before the tabPage2 entry.
            if (_aiAssistedCvManipulatorTabPage != null && tabControl1.TabPages.Contains(_aiAssistedCvManipulatorTabPage))
            {
                AddModuleViewMenuItem(_aiAssistedCvManipulatorTabPage);
            }

            // The array holds only tabPage2. Pages that are not in the tab control are skipped, so
            // the menu offers no entry for a tab that is not shown.
            foreach (TabPage module in new[] { tabPage2 })
            {
                if (!tabControl1.TabPages.Contains(module))
                {
                    continue;
                }

                AddModuleViewMenuItem(module);
            }

            // This is the fixed tail of the menu: separator, viewer, style customization,
            // separator, settings. Because the drop-down was cleared above, these items must be
            // added on every call or they would disappear from the View menu.
            visToolStripMenuItem1.DropDownItems.Add(new ToolStripSeparator());
            visToolStripMenuItem1.DropDownItems.Add(viewerToolStripMenuItem);
            visToolStripMenuItem1.DropDownItems.Add(_customizeViewerStyleToolStripMenuItem);
            visToolStripMenuItem1.DropDownItems.Add(new ToolStripSeparator());
            visToolStripMenuItem1.DropDownItems.Add(settingsToolStripMenuItem);

            // The module menus depend on the selected tab, so they are refreshed after the View
            // menu is rebuilt.
            UpdateModuleMenuVisibility();

            // Local helper that captures the page in the Click lambda, so each item selects its
            // own page. Tag keeps the page on the item. The check mark reflects the selection only
            // at build time and does not follow later tab changes until the next rebuild.
            void AddModuleViewMenuItem(TabPage module)
            {
                var menuItem = new ToolStripMenuItem(module.Text)
                {
                    Tag = module,
                    Checked = tabControl1.SelectedTab == module
                };
                menuItem.Click += (_, _) => tabControl1.SelectedTab = module;
                visToolStripMenuItem1.DropDownItems.Add(menuItem);
            }
        }

        /// <summary>
        /// Puts tabPage1 at index 0, then the validation tab at index 1, or at index 2 when the AI
        /// manipulator tab is present, which leaves index 1 for that tab. The AI manipulator tab
        /// itself is not moved here. Example: tabs [AI, Validation, tabPage1] become [tabPage1, AI,
        /// Validation] after the first move; Validation is then already at its target 2, so nothing
        /// else changes.
        /// </summary>
        private void EnsurePreferredTabOrder()
        {
            if (tabControl1 == null)
            {
                return;
            }

            // tabPage1 is moved first, so the validation target index is counted from a list that
            // already has tabPage1 at the front.
            MoveTabToIndex(tabPage1, 0);

            var hasAiAssistedCvManipulatorTab = _aiAssistedCvManipulatorTabPage != null && tabControl1.TabPages.Contains(_aiAssistedCvManipulatorTabPage);

            if (_validationTabPage != null && tabControl1.TabPages.Contains(_validationTabPage))
            {
                var targetIndex = 1;
                if (hasAiAssistedCvManipulatorTab)
                {
                    targetIndex++;
                }

                MoveTabToIndex(_validationTabPage, targetIndex);
            }
        }

        /// <summary>
        /// Moves a page to a position in tabControl1 by removing it and inserting it again. The
        /// target is clamped to 0..Count-1, so out-of-range values put the page first or last: with
        /// 3 tabs, a target of 5 becomes 2 and -1 becomes 0. Pages that are not in the control are
        /// ignored, not added.
        /// </summary>
        private void MoveTabToIndex(TabPage page, int targetIndex)
        {
            if (tabControl1 == null || !tabControl1.TabPages.Contains(page))
            {
                return;
            }

            var clampedIndex = Math.Max(0, Math.Min(targetIndex, tabControl1.TabPages.Count - 1));
            // When the page is already in place, the method returns without removing and
            // reinserting it, which would otherwise change the collection for no effect.
            if (tabControl1.TabPages.IndexOf(page) == clampedIndex)
            {
                return;
            }

            // Remove shrinks the collection by one before Insert. The clamped index is at most
            // Count-1 as counted with the page present, which equals the count after removal, so
            // the largest target places the page last.
            tabControl1.TabPages.Remove(page);
            tabControl1.TabPages.Insert(clampedIndex, page);
        }

        /// <summary>
        /// Shows the module menu that matches the selected tab: validation for _validationTabPage,
        /// customizer for tabPage1, and the AI manipulator menu for its page. It then refreshes the
        /// AI and GitHub item states inside those menus.
        /// </summary>
        private void UpdateModuleMenuVisibility()
        {
            if (validationToolStripMenuItem == null || tabControl1 == null)
            {
                return;
            }

            validationToolStripMenuItem.Visible = tabControl1.SelectedTab == _validationTabPage;
            _customizerToolStripMenuItem.Visible = tabControl1.SelectedTab == tabPage1;
            // Without the null check, a missing AI page would equal a null SelectedTab, and this
            // menu would show when no tab is selected.
            _aiAssistedCvManipulatorToolStripMenuItem.Visible = _aiAssistedCvManipulatorTabPage != null
                && tabControl1.SelectedTab == _aiAssistedCvManipulatorTabPage;
            UpdateCustomizerAiMenuState();
            UpdateGitHubMenuState();
        }

        /// <summary>
        /// The job-ad items, both separators and the extract item are shown or hidden together, so
        /// the AI section never appears only partly. The extract item is also enabled only when a
        /// key is stored, so it can be visible but disabled.
        /// </summary>
        private void UpdateCustomizerAiMenuState()
        {
            var showAi = IsAiFeatureVisible();

            _aiCustomizerJobAdOpenToolStripMenuItem.Visible = showAi;
            _aiCustomizerJobAdReadFromUrlToolStripMenuItem.Visible = showAi;
            _aiCustomizerExtractSeparator.Visible = showAi;
            _aiCustomizerExitSeparator.Visible = showAi;
            _aiCustomizerExtractToolStripMenuItem.Visible = showAi;
            // showAi is checked first, so the key store is consulted only while the AI items are
            // visible.
            _aiCustomizerExtractToolStripMenuItem.Enabled = showAi && IsAICustomizerExtractionAvailable();
        }

        /// <summary>
        /// Returns true only when settings are loaded, the license includes AI, and AiEnabled
        /// equals true. Any other AiEnabled value hides the AI items.
        /// </summary>
        private bool IsAiFeatureVisible()
        {
            return _config?.Settings != null && LicensedFeatures.IsAiFeatureLicensed(_license) && _config.Settings.AiEnabled == true;
        }

        /// <summary>
        /// All three GitHub read items and the cognitive panel share one credentials check. The
        /// panel is skipped while _cognitivePanel is null.
        /// </summary>
        private void UpdateGitHubMenuState()
        {
            var gitHubAvailable = HasGitHubCredentials();

            _customizerReadFromGitHubToolStripMenuItem.Enabled = gitHubAvailable;
            _aiCustomizerSourceReadFromGitHubToolStripMenuItem.Enabled = gitHubAvailable;
            _aiAssistedCvManipulatorReadFromGitHubToolStripMenuItem.Enabled = gitHubAvailable;
            _cognitivePanel?.SetGitHubReadEnabled(gitHubAvailable);
        }

        /// <summary>
        /// Repeats the three IsAiFeatureVisible conditions, then also requires a non-blank API key.
        /// A new AiApiKeyStore is created and Load is called on every call, so each menu refresh
        /// asks for the stored key again.
        /// </summary>
        private bool IsAICustomizerExtractionAvailable()
        {
            if (_config?.Settings == null)
            {
                return false;
            }

            if (!LicensedFeatures.IsAiFeatureLicensed(_license))
            {
                return false;
            }

            if (_config.Settings.AiEnabled != true)
            {
                return false;
            }

            var keyStore = new AiApiKeyStore(_logger);

            // A key that is empty or only whitespace counts as no key.
            return !string.IsNullOrWhiteSpace(keyStore.Load());
        }

        /// <summary>
        /// Without loaded settings, no credential lookup is attempted and the GitHub items stay
        /// disabled.
        /// </summary>
        private bool HasGitHubCredentials()
        {
            if (_config?.Settings == null)
            {
                return false;
            }

            return GetGitHubCredentials().HasUsableCredentials;
        }

        /// <summary>
        /// Adds one trailing asterisk to the customize panel's right label while _fileNotSaved is
        /// true and removes one when it is false. Checking EndsWith before appending makes repeated
        /// calls harmless: "cv.json" becomes "cv.json*", and a second call leaves it unchanged. Any
        /// label text that already ends in an asterisk is treated as marked.
        /// </summary>
        private void UpdateFileNotSavedLabel()
        {
            if (_customizePanel == null)
            {
                return;
            }

            var star = "*";
            var rightLabel = _customizePanel.LabelRight;
            if (_fileNotSaved)
            {
                if (!rightLabel.Text.EndsWith(star, StringComparison.Ordinal))
                {
                    rightLabel.Text += star;
                }
            }
            else if (rightLabel.Text.EndsWith(star, StringComparison.Ordinal))
            {
                // The range [..^1] drops only the last character, which is the marker.
                rightLabel.Text = rightLabel.Text[..^star.Length];
            }
        }

        /// <summary>
        /// Shows a message and restarts the reset timer. Stop comes first, so a reset still pending
        /// from an earlier message cannot clear the new one early. A positive delay sets the
        /// interval in milliseconds, so the default 3 gives 3000. Zero or less leaves the message
        /// in place until the next call.
        /// </summary>
        private void SetGeneralStatus(string message, int resetAfterSeconds = 3)
        {
            GeneralStatusLabel.Text = message;
            _statusResetTimer.Stop();
            if (resetAfterSeconds > 0)
            {
                _statusResetTimer.Interval = resetAfterSeconds * 1000;
                _statusResetTimer.Start();
            }
        }

        /// <summary>Errors and alerts stay in the status bar until the next message.</summary>
        private void SetGeneralStatus(string message, ToastType toastType) => SetGeneralStatus(message, 0);

        /// <summary>Warnings stay in the status bar until the next message.</summary>
        private void SetGeneralStatus(string message, StatusKind statusKind) => SetGeneralStatus(message, 0);

        /// <summary>
        /// The timer is stopped before the label is reset to the localized ready text, so each
        /// message is reset only once.
        /// </summary>
        private void OnStatusResetTimerTick(object? sender, EventArgs e)
        {
            _statusResetTimer.Stop();
            GeneralStatusLabel.Text = Shared.Localizer.Get("Status_Ready");
        }

        /// <summary>
        /// Sets the texts and shortcut keys of menus, tabs and the status label. Most calls pass
        /// the control's current text as a second argument, and several items pass another item's
        /// text there. An exception skips all the assignments after it, so those items keep their
        /// previous text and shortcuts.
        /// </summary>
        private void ApplyLocalization()
        {
            try
            {
                exitToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Exit", exitToolStripMenuItem.Text);
                exitToolStripMenuItem.ShowShortcutKeys = true;
                exitToolStripMenuItem.ShortcutKeys = Keys.Alt | Keys.F4;
                openToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Open", openToolStripMenuItem.Text);
                openToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.O;
                openToolStripMenuItem.ShowShortcutKeys = true;
                visIViewerToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Viewer_OpenWithData", visIViewerToolStripMenuItem.Text);
                visIViewerToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.P;
                visIViewerToolStripMenuItem.ShowShortcutKeys = true;
                visINettleserToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Viewer_OpenWithData", visINettleserToolStripMenuItem.Text);
                viewerToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Viewer_Open", viewerToolStripMenuItem.Text);
                viewerToolStripMenuItem.ShowShortcutKeys = true;
                viewerToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Alt | Keys.V;
                // This text is read directly from the resource class, not through
                // Shared.Localizer.
                _customizeViewerStyleToolStripMenuItem.Text = SharedResources.Resource1.Menu_Viewer_CustomizeStyle;
                settingsToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Oemcomma;
                settingsToolStripMenuItem.ShowShortcutKeys = true;
                omToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Help_About", omToolStripMenuItem.Text);
                collapseToolStripMenuItem.Text = Shared.Localizer.Get("Context_Collapse", collapseToolStripMenuItem.Text);
                toolStripMenuItem2.Text = Shared.Localizer.Get("Context_Collapse", toolStripMenuItem2.Text);
                removeToolStripMenuItem.Text = Shared.Localizer.Get("Context_Remove", removeToolStripMenuItem.Text);
                toolStripMenuItem3.Text = Shared.Localizer.Get("Context_Remove", toolStripMenuItem3.Text);
                usageToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Help_Usage", usageToolStripMenuItem.Text);
                usageToolStripMenuItem.ShortcutKeys = Keys.F1;
                usageToolStripMenuItem.ShowShortcutKeys = true;
                toolStripMenuItem9.Text = Shared.Localizer.Get("Context_AddToCustomCV", toolStripMenuItem9.Text);
                toolStripMenuItem4.Text = Shared.Localizer.Get("Menu_Masterdata", toolStripMenuItem4.Text);
                toolStripMenuItem6.Text = Shared.Localizer.Get("Menu_Tailored", toolStripMenuItem6.Text);
                toolStripMenuItem8.Text = Shared.Localizer.Get("Menu_SaveTailored", toolStripMenuItem8.Text);
                toolStripMenuItem8.ShortcutKeys = Keys.Control | Keys.S;
                toolStripMenuItem8.ShowShortcutKeys = true;
                settingsToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Settings", settingsToolStripMenuItem.Text);
                toolStripMenuItem1.Text = Shared.Localizer.Get("Menu_Resume", toolStripMenuItem1.Text);
                visToolStripMenuItem1.Text = Shared.Localizer.Get("Menu_View", visToolStripMenuItem1.Text);
                _administrationToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Administration");
                hjelpToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Help", hjelpToolStripMenuItem.Text);
                rapportereFeilToolStripMenuItem.ShowShortcutKeys = true;
                // Uses |= so the Ctrl+Alt+B bits are combined with any shortcut the item already
                // has instead of replacing it.
                rapportereFeilToolStripMenuItem.ShortcutKeys |= Keys.Control | Keys.Alt | Keys.B;
                seEtterNyVersjonToolStripMenuItem.Text = Shared.Localizer.Get("Menu_CheckForUpdates", seEtterNyVersjonToolStripMenuItem.Text);
                seEtterNyVersjonToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Alt | Keys.Y;
                rapportereFeilToolStripMenuItem.Text = Shared.Localizer.Get("Menu_ReportBug", rapportereFeilToolStripMenuItem.Text);
                åpneHjemmesideToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Help_OpenHomepage", åpneHjemmesideToolStripMenuItem.Text);
                åpneHjemmesideToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Alt | Keys.H;
                åpneHjemmesideToolStripMenuItem.ShowShortcutKeys = true;
                lisensToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Help_License", lisensToolStripMenuItem.Text);
                installerLisensToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Help_InstallLicense", installerLisensToolStripMenuItem.Text);
                _multiUserToolStripMenuItem.Text = Shared.Localizer.Get("Caption_MultiUser");
                _multiUserCreateResumeToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Help_MultiUserCreateResume");
                _userAdministrationToolStripMenuItem.Text = Shared.Localizer.Get("Menu_UserAdministration");
                _multiUserOpenResumeToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Help_MultiUserOpenResume");
                _multiUserSaveResumeToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Help_MultiUserSaveResume");
                validationToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Validation", validationToolStripMenuItem.Text);
                validationRunMenuItem.Text = Shared.Localizer.Get("Validation_Validate", validationRunMenuItem.Text);
                validationEditMenuItem.Text = Shared.Localizer.Get("Validation_EditJson", validationEditMenuItem.Text);
                validationEditSelectedMenuItem.Text = Shared.Localizer.Get("Validation_EditSelected", validationEditSelectedMenuItem.Text);
                validationCopyMenuItem.Text = Shared.Localizer.Get("Validation_Copy", validationCopyMenuItem.Text);
                validationSaveMenuItem.Text = Shared.Localizer.Get("Validation_Save", validationSaveMenuItem.Text);
                validationSaveAsMenuItem.Text = Shared.Localizer.Get("Validation_SaveAs", validationSaveAsMenuItem.Text);
                _validationExitToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Exit");
                _validationExitToolStripMenuItem.ShortcutKeys = Keys.Alt | Keys.F4;
                _validationExitToolStripMenuItem.ShowShortcutKeys = true;
                _customizerToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Customizer");
                _customizerExitToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Exit");
                _customizerExitToolStripMenuItem.ShortcutKeys = Keys.Alt | Keys.F4;
                _customizerExitToolStripMenuItem.ShowShortcutKeys = true;
                _aiCustomizerToolStripMenuItem.Text = Shared.Localizer.Get("Menu_AICustomizer");
                // The AI customizer source and tailored items reuse the main menu's keys and pass
                // those main items' current text, so they show the same wording as the matching
                // main menu entries.
                _aiCustomizerSourceDataToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Masterdata", toolStripMenuItem4.Text);
                _aiCustomizerSourceOpenToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Open", openToolStripMenuItem.Text);
                _aiCustomizerSourceOpenToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.O;
                _aiCustomizerSourceOpenToolStripMenuItem.ShowShortcutKeys = true;
                _aiCustomizerSourceReadFromGitHubToolStripMenuItem.Text = Shared.Localizer.Get("Menu_ReadFromGithub");
                _aiCustomizerSourceReadFromGitHubToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Alt | Keys.O;
                _aiCustomizerSourceReadFromGitHubToolStripMenuItem.ShowShortcutKeys = true;
                _aiCustomizerSourceViewToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Viewer_OpenWithData", visINettleserToolStripMenuItem.Text);
                _aiCustomizerTailoredToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Tailored", toolStripMenuItem6.Text);
                _aiCustomizerTailoredSaveToolStripMenuItem.Text = Shared.Localizer.Get("Menu_SaveTailored", toolStripMenuItem8.Text);
                _aiCustomizerTailoredSaveToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.S;
                _aiCustomizerTailoredSaveToolStripMenuItem.ShowShortcutKeys = true;
                _aiCustomizerTailoredViewToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Viewer_OpenWithData", visIViewerToolStripMenuItem.Text);
                _aiCustomizerTailoredViewToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.P;
                _aiCustomizerTailoredViewToolStripMenuItem.ShowShortcutKeys = true;
                _aiCustomizerJobAdOpenToolStripMenuItem.Text = Shared.Localizer.Get("CognitivePanel_MenuOpenJd");
                _aiCustomizerJobAdReadFromUrlToolStripMenuItem.Text = Shared.Localizer.Get("Menu_ReadJobAdFromUrl");
                _aiCustomizerExtractToolStripMenuItem.Text = Shared.Localizer.Get("Menu_AICustomizer_Extract");
                _aiCustomizerExitToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Exit");
                _aiCustomizerExitToolStripMenuItem.ShortcutKeys = Keys.Alt | Keys.F4;
                _aiCustomizerExitToolStripMenuItem.ShowShortcutKeys = true;
                _aiAssistedCvManipulatorToolStripMenuItem.Text = Shared.Localizer.Get("Menu_AiCvManipulator");
                _aiAssistedCvManipulatorOpenToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Open");
                _aiAssistedCvManipulatorOpenToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.O;
                _aiAssistedCvManipulatorOpenToolStripMenuItem.ShowShortcutKeys = true;
                _aiAssistedCvManipulatorReadFromGitHubToolStripMenuItem.Text = Shared.Localizer.Get("Menu_ReadFromGithub");
                _aiAssistedCvManipulatorReadFromGitHubToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Alt | Keys.O;
                _aiAssistedCvManipulatorReadFromGitHubToolStripMenuItem.ShowShortcutKeys = true;
                _aiAssistedCvManipulatorExecuteToolStripMenuItem.Text = Shared.Localizer.Get("Menu_AiCvManipulator_Execute");
                _aiAssistedCvManipulatorExecuteToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Enter;
                _aiAssistedCvManipulatorExecuteToolStripMenuItem.ShowShortcutKeys = true;
                _aiAssistedCvManipulatorExitToolStripMenuItem.Text = Shared.Localizer.Get("Menu_Exit");
                _aiAssistedCvManipulatorExitToolStripMenuItem.ShortcutKeys = Keys.Alt | Keys.F4;
                _aiAssistedCvManipulatorExitToolStripMenuItem.ShowShortcutKeys = true;
                _customizerReadFromGitHubToolStripMenuItem.Text = Shared.Localizer.Get("Menu_ReadFromGithub");
                _customizerReadFromGitHubToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Alt | Keys.O;
                _customizerReadFromGitHubToolStripMenuItem.ShowShortcutKeys = true;

                tabPage2.Text = Shared.Localizer.Get("Tab_CognitiveAssistant", tabPage2.Text);
                GeneralStatusLabel.Text = Shared.Localizer.Get("Status_Ready", GeneralStatusLabel.Text);
                // This is a null-conditional assignment, so the AI manipulator tab is renamed only
                // when it exists.
                _aiAssistedCvManipulatorTabPage?.Text = Shared.Localizer.Get("Tab_AiCvManipulator");
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is not rethrown, so a localization
                // failure leaves the form running with partly updated texts.
                _logger.LogWarning("ApplyLocalization failed: {Msg}", ex.Message);
            }
        }

        /// <summary>
        /// Puts settingsToolStripMenuItem into the View drop-down after the viewer item, preceded
        /// by toolStripMenuItem13 when that item is not already there. Does nothing when settings
        /// is already in the drop-down. Example: with the viewer at index 3, toolStripMenuItem13
        /// goes to 4 and settings to 5; without a viewer item, both are added at the end.
        /// </summary>
        private void EnsureSettingsMenuPlacement()
        {
            if (visToolStripMenuItem1 == null || settingsToolStripMenuItem == null)
            {
                return;
            }

            if (visToolStripMenuItem1.DropDownItems.Contains(settingsToolStripMenuItem))
            {
                return;
            }

            var insertIndex = visToolStripMenuItem1.DropDownItems.IndexOf(viewerToolStripMenuItem);
            if (insertIndex < 0)
            {
                insertIndex = visToolStripMenuItem1.DropDownItems.Count;
            }
            else
            {
                insertIndex++;
            }

            // Each insert advances insertIndex, so settings lands directly after
            // toolStripMenuItem13.
            if (toolStripMenuItem13 is not null && !visToolStripMenuItem1.DropDownItems.Contains(toolStripMenuItem13))
            {
                visToolStripMenuItem1.DropDownItems.Insert(insertIndex, toolStripMenuItem13);
                insertIndex++;
            }

            visToolStripMenuItem1.DropDownItems.Insert(insertIndex, settingsToolStripMenuItem);
        }
    }
}
