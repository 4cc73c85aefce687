/*
 * Connects the main form's multi-user menu commands to a local database profile. Opening a resume
 * lets the user pick an owner and one of that owner's documents, loads it into the Customize panel
 * and records its id, revision, owner and display name as the active resume. Saving reads that
 * context and sends the last known revision with the JSON, so a newer stored copy surfaces as
 * LocalConcurrencyConflictException instead of being overwritten. The signed-in user can be
 * re-read from the database and is cleared when missing, inactive or without roles. The viewer
 * handlers serialize a tree, keep it in memory under a random key and token, and pass both to the
 * viewer server that opens the page.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using LanneVio.Abstractions;
using LanneVio.MyApplication;
using LanneVio.Persistence;
using LanneVio.Shared;
using LanneVio.Modules.Customizer;
using LanneVio.SharedResources;
using LanneVio.ViewerHost;

namespace LanneVio
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Open flow: it needs a signed-in user and a configured profile, asks for an owner, checks
        /// the permission that fits that owner, asks for one of the owner's documents, loads it and
        /// writes an audit event. A cancel or an empty list returns after any message the prompt
        /// shows.
        /// </summary>
        private void MultiUserOpenResumeToolStripMenuItem_Click(object? sender, EventArgs e)
        {
            var currentUser = _currentUserContextHolder.Context;
            if (currentUser == null)
            {
                // With no signed-in user the command does nothing, not even a message.
                return;
            }

            var profile = ResolveAuditDatabaseProfile();
            if (profile is null)
            {
                MessageBox.Show(
                    this,
                    Resource1.Msg_MultiUserDatabaseNotConfigured,
                    Localizer.Get("Caption_MultiUser"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Users are listed before any permission check, because the chosen owner decides which
            // permission is required.
            var repository = new LocalAccessRepository(profile);
            var selectedOwner = PromptForUserSelection(repository.ListUsers());
            if (selectedOwner is null)
            {
                return;
            }

            // Example: current user id 5 picking owner 5 needs ResumeOpenOwn; picking owner 7
            // needs ResumeOpenAny.
            var requiredPermission = selectedOwner.Id == currentUser.UserId
                ? AppPermission.ResumeOpenOwn
                : AppPermission.ResumeOpenAny;
            if (!RequirePermission(requiredPermission))
            {
                return;
            }

            var documentRepository = new LocalResumeDocumentRepository(profile);
            var document = PromptForResumeDocumentSelection(documentRepository.ListDocumentsForOwner(selectedOwner.Id));
            if (document is null)
            {
                return;
            }

            // The audit event is written only after the document has been loaded into Customize.
            LoadResumeDocumentIntoCustomize(document, selectedOwner);
            TryWriteAuditEvent(
                "resume_document_opened",
                "ResumeDocument",
                document.Id.ToString(CultureInfo.InvariantCulture),
                $"Resume document '{document.DisplayName}' was opened for '{selectedOwner.DisplayName}'.");
        }

        /// <summary>
        /// Save flow: an active document id, the save permission, a known revision with no pending
        /// reload and usable JSON must all be present, in that order, before UpdateDocument is
        /// called with the revision last seen.
        /// </summary>
        private void MultiUserSaveResumeToolStripMenuItem_Click(object? sender, EventArgs e)
        {
            // A null _activeResumeDocumentId means no document from the database is active, so
            // there is nothing to save to.
            if (_activeResumeDocumentId is not long activeResumeDocumentId)
            {
                MessageBox.Show(
                    this,
                    Localizer.Get("Msg_MultiUserNoActiveResumeDocument"),
                    Localizer.Get("Caption_MultiUser"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (!RequirePermission(ResolveSavePermissionForActiveResume()))
            {
                return;
            }

            // A flagged reload or an unknown revision stops the save before any JSON is built, so
            // a stale copy is not written over a newer one.
            if (_activeResumeRequiresReload || _activeResumeRevision is not int expectedRevision)
            {
                ShowMultiUserResumeConcurrencyConflict();
                return;
            }

            if (!TryGetMultiUserResumeSaveJson(out var json, out var errorMessage, out var errorIcon))
            {
                // The helper sets a message on each failure; a blank one shows no box.
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    MessageBox.Show(this, errorMessage, Localizer.Get("Caption_MultiUser"), MessageBoxButtons.OK, errorIcon);
                }
                return;
            }

            var profile = ResolveAuditDatabaseProfile();
            var currentUser = _currentUserContextHolder.Context;
            // Profile and user are read again at save time; if either is missing the save stops
            // without a message.
            if (profile is null || currentUser is null)
            {
                return;
            }

            try
            {
                var repository = new LocalResumeDocumentRepository(profile);
                // The expected revision goes with the update; a mismatch is reported as
                // LocalConcurrencyConflictException and handled below.
                var document = repository.UpdateDocument(
                    activeResumeDocumentId,
                    currentUser.UserId,
                    expectedRevision,
                    json,
                    _activeResumeDocumentDisplayName);

                // The returned revision becomes the new baseline: if the stored record comes back
                // with revision 4, the next save passes 4.
                _activeResumeRevision = document.Revision;
                _activeResumeRequiresReload = false;
                _activeResumeDocumentDisplayName = document.DisplayName;
                UpdateActiveResumeStatusIndicator();
                UpdateMultiUserMenuState();
                TryWriteAuditEvent(
                    "resume_document_saved",
                    "ResumeDocument",
                    document.Id.ToString(CultureInfo.InvariantCulture),
                    $"Resume document '{document.DisplayName}' was saved to the local multi-user database.");

                MessageBox.Show(
                    this,
                    string.Format(CultureInfo.CurrentCulture, Localizer.Get("Msg_MultiUserResumeSavedFormat"), document.DisplayName),
                    Localizer.Get("Caption_MultiUser"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (LocalConcurrencyConflictException)
            {
                // A conflict goes to its own handler; any other exception only shows its message
                // and leaves the revision and reload flag as they were.
                HandleActiveResumeConcurrencyConflict();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    string.Format(CultureInfo.CurrentCulture, Localizer.Get("Msg_MultiUserResumeSaveFailedFormat"), ex.Message),
                    Localizer.Get("Caption_MultiUser"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sets the active context, clears every pending-left field and marks the source as
        /// Customize, snapshots with no source path, applies the document JSON, then sets the
        /// context again and reports the load in the status line.
        /// </summary>
        private void LoadResumeDocumentIntoCustomize(ResumeDocumentRecord document, UserRecord owner)
        {
            SetActiveResumeContext(document, owner);
            _pendingLeftJson = null;
            _pendingLeftPath = null;
            _pendingLeftIsValid = false;
            _pendingLeftSource = PendingLeftSource.Customize;
            _leftSourcePath = null;
            CaptureLeftSourceSnapshot(null);
            UpdatePendingLeftState();

            TryApplyResumeJsonToCustomize(document.JsonContent, null);
            // Set again after applying the JSON, so this document and owner are the active context
            // when the method returns, whatever the apply step changed.
            SetActiveResumeContext(document, owner);
            SetGeneralStatus(string.Format(CultureInfo.CurrentCulture, Localizer.Get("Status_MultiUserResumeLoadedFormat"), document.DisplayName, owner.DisplayName));
        }

        /// <summary>
        /// Chooses the JSON to save: non-blank pending left JSON wins, but only when marked valid;
        /// otherwise the Customize left tree is serialized. Returns false with an empty string when
        /// neither gives text.
        /// </summary>
        private bool TryGetActiveResumeSourceJson(out string json)
        {
            json = string.Empty;

            if (!string.IsNullOrWhiteSpace(_pendingLeftJson))
            {
                // Invalid pending JSON returns false instead of falling back to the tree, so the
                // tree is not saved while an invalid pending source exists.
                if (!_pendingLeftIsValid)
                {
                    return false;
                }

                json = _pendingLeftJson;
                return true;
            }

            if (_customizePanel is not null && _customizePanel.LeftTree.Nodes.Count > 0)
            {
                // A tree with nodes that serializes to blank text still counts as no source.
                json = ConvertTreeViewChildrenForFile(_customizePanel.LeftTree);
                return !string.IsNullOrWhiteSpace(json);
            }

            return false;
        }

        /// <summary>
        /// True exactly when pending JSON exists but failed validation, the case the first branch
        /// of TryGetActiveResumeSourceJson rejects.
        /// </summary>
        private bool HasInvalidPendingActiveResumeSource()
        {
            return !string.IsNullOrWhiteSpace(_pendingLeftJson) && !_pendingLeftIsValid;
        }

        /// <summary>
        /// Two failure outcomes: invalid pending JSON gives a warning, a status line and the
        /// validation tab; no source at all gives an information message. The out values start as
        /// empty JSON, no message and no icon.
        /// </summary>
        private bool TryGetMultiUserResumeSaveJson(
            out string json,
            out string? errorMessage,
            out MessageBoxIcon errorIcon)
        {
            json = string.Empty;
            errorMessage = null;
            errorIcon = MessageBoxIcon.None;

            // Checked before TryGetActiveResumeSourceJson, which also returns false here but
            // without saying why.
            if (HasInvalidPendingActiveResumeSource())
            {
                errorMessage = Localizer.Get("Msg_MultiUserResumeSaveBlockedInvalidPendingJson");
                errorIcon = MessageBoxIcon.Warning;
                SetGeneralStatus(errorMessage);
                OpenValidationTab();
                return false;
            }

            if (TryGetActiveResumeSourceJson(out json))
            {
                return true;
            }

            errorMessage = Localizer.Get("Msg_MultiUserNoActiveResumeSource");
            errorIcon = MessageBoxIcon.Information;
            return false;
        }

        /// <summary>
        /// Returns null after a message for an empty list, or on cancel; otherwise the chosen user.
        /// </summary>
        private UserRecord? PromptForUserSelection(IReadOnlyList<UserRecord> users)
        {
            if (users.Count == 0)
            {
                MessageBox.Show(
                    this,
                    Localizer.Get("Msg_MultiUserNoUsersAvailable"),
                    Localizer.Get("Caption_MultiUser"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return null;
            }

            return ShowSelectionDialog(
                Localizer.Get("Caption_MultiUserSelectUser"),
                Localizer.Get("Label_MultiUserSelectUser"),
                users,
                FormatUserSelectionDisplay);
        }

        /// <summary>
        /// Same pattern as PromptForUserSelection, applied to the owner's documents.
        /// </summary>
        private ResumeDocumentRecord? PromptForResumeDocumentSelection(IReadOnlyList<ResumeDocumentRecord> documents)
        {
            if (documents.Count == 0)
            {
                MessageBox.Show(
                    this,
                    Localizer.Get("Msg_MultiUserNoResumeDocuments"),
                    Localizer.Get("Caption_MultiUser"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return null;
            }

            return ShowSelectionDialog(
                Localizer.Get("Caption_MultiUserSelectResume"),
                Localizer.Get("Label_MultiUserSelectResume"),
                documents,
                FormatResumeSelectionDisplay);
        }

        /// <summary>
        /// A blank display name falls back to the unnamed text. An own resume uses the own format
        /// with one argument; another user's resume uses the delegated format with the owner's
        /// display name as the second.
        /// </summary>
        private string BuildActiveResumeStatusText()
        {
            var resumeName = string.IsNullOrWhiteSpace(_activeResumeDocumentDisplayName)
                ? Localizer.Get("Status_ActiveResumeUnnamed")
                : _activeResumeDocumentDisplayName;

            if (!IsEditingOtherUsersResume())
            {
                return string.Format(CultureInfo.CurrentCulture, Localizer.Get("Status_ActiveResumeOwnFormat"), resumeName);
            }

            return string.Format(
                CultureInfo.CurrentCulture,
                Localizer.Get("Status_ActiveResumeDelegatedFormat"),
                resumeName,
                _activeResumeOwnerDisplayName);
        }

        /// <summary>
        /// Looks the signed-in user up again by identity provider and key. A missing or inactive
        /// user, or one with no roles, clears the context; otherwise the context is replaced by a
        /// new object built from the stored record.
        /// </summary>
        private void RefreshCurrentUserContextFromDatabase(DatabaseProfileSettings? profile)
        {
            var currentUser = _currentUserContextHolder.Context;
            if (currentUser is null)
            {
                return;
            }

            var refreshedUser = new LocalAccessRepository(profile).FindUser(currentUser.IdentityProvider, currentUser.IdentityKey);
            if (refreshedUser is null || !refreshedUser.IsActive)
            {
                _currentUserContextHolder.Context = null;
                return;
            }

            // Role names come from each UserRole's Role.Name, sorted with the default string
            // comparer; duplicates are kept.
            IReadOnlyList<string> roleNames =
            [
                .. refreshedUser.UserRoles
                    .Select(x => x.Role.Name)
                    .OrderBy(static x => x)
            ];
            // A user with no roles is treated like a missing one.
            if (roleNames.Count == 0)
            {
                _currentUserContextHolder.Context = null;
                return;
            }

            _currentUserContextHolder.Context = new CurrentLocalUserContext
            {
                UserId = refreshedUser.Id,
                IdentityProvider = refreshedUser.IdentityProvider,
                IdentityKey = refreshedUser.IdentityKey,
                DisplayName = refreshedUser.DisplayName,
                RoleNames = roleNames
            };
        }

        /// <summary>
        /// Runs only when the multi-user feature is licensed and someone is signed in. A missing
        /// profile clears the context, since the user can no longer be checked.
        /// </summary>
        private void RevalidateCurrentUserContextForAccessChecks()
        {
            if (!LicensedFeatures.IsMultiUserFeatureLicensed(_license) || _currentUserContextHolder.Context is null)
            {
                return;
            }

            var profile = ResolveAuditDatabaseProfile();
            if (profile is null)
            {
                _currentUserContextHolder.Context = null;
                return;
            }

            RefreshCurrentUserContextFromDatabase(profile);
        }

        /// <summary>
        /// Shows the dialog from CreateSelectionDialog and returns the Value of the selected item,
        /// or null on cancel, when the list box is not found, or when nothing is selected.
        /// </summary>
        private T? ShowSelectionDialog<T>(
            string title,
            string labelText,
            IReadOnlyList<T> items,
            Func<T, string> displaySelector)
            where T : class
        {
            using var dialog = CreateSelectionDialog(title, labelText, items, displaySelector);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return null;
            }

            // The list box is found by the name "selectionListBox" given in CreateSelectionDialog;
            // renaming it there breaks this lookup.
            return dialog.Controls.Find("selectionListBox", true).FirstOrDefault() is not ListBox listBox
                ? null
                : listBox.SelectedItem is SelectionListItem<T> item
                    ? item.Value
                    : null;
        }

        /// <summary>
        /// Builds but does not show the dialog; the caller owns and disposes it. The layout is a
        /// one-column table of six rows: prompt, filter label, filter box, list, count and buttons.
        /// </summary>
        private static Form CreateSelectionDialog<T>(
            string title,
            string labelText,
            IReadOnlyList<T> items,
            Func<T, string> displaySelector)
            where T : class
        {
            var dialog = new Form
            {
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = false,
                MaximizeBox = true,
                ShowInTaskbar = false,
                ClientSize = new Size(640, 460),
                MinimumSize = new Size(560, 420)
            };

            var promptLabel = new Label
            {
                Name = "selectionPromptLabel",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8),
                Text = labelText
            };

            var filterLabel = new Label
            {
                Name = "selectionFilterLabel",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 6),
                Text = Localizer.Get("Label_MultiUserSelectionFilter")
            };

            var filterTextBox = new TextBox
            {
                Name = "selectionFilterTextBox",
                Dock = DockStyle.Top,
                Margin = new Padding(0, 0, 0, 8)
            };

            var listBox = new ListBox
            {
                Name = "selectionListBox",
                Dock = DockStyle.Fill,
                IntegralHeight = false,
                Margin = new Padding(0, 0, 0, 8)
            };

            var countLabel = new Label
            {
                Name = "selectionCountLabel",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8)
            };

            var okButton = new Button
            {
                Name = "selectionOkButton",
                Text = Localizer.Get("Button_OK"),
                DialogResult = DialogResult.OK,
                AutoSize = true,
                MinimumSize = new Size(96, 0),
                Margin = new Padding(0, 0, 8, 0)
            };

            var cancelButton = new Button
            {
                Name = "selectionCancelButton",
                Text = Localizer.Get("Button_Cancel"),
                DialogResult = DialogResult.Cancel,
                AutoSize = true,
                MinimumSize = new Size(96, 0),
                Margin = new Padding(0, 0, 8, 0)
            };

            var buttonsPanel = new FlowLayoutPanel
            {
                Name = "selectionButtonsPanel",
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0)
            };

            var layout = new TableLayoutPanel
            {
                Name = "selectionDialogLayout",
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                ColumnCount = 1,
                RowCount = 6
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle());
            layout.RowStyles.Add(new RowStyle());
            layout.RowStyles.Add(new RowStyle());
            // Row 3 holds the list box and takes all leftover height; the other rows size to their
            // content.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle());
            layout.RowStyles.Add(new RowStyle());

            // With RightToLeft flow the first control added sits rightmost, so Cancel ends up to
            // the right of OK.
            buttonsPanel.Controls.Add(cancelButton);
            buttonsPanel.Controls.Add(okButton);

            // Display text is computed once per item here; the list box holds these wrappers and
            // the filter reads their cached text.
            var allItems = items.Select(item => new SelectionListItem<T>(item, displaySelector(item))).ToArray();

            // The filter is trimmed and case-insensitive. Resume documents match on DisplayName,
            // Description (null read as empty) or Status rather than on their display text; any
            // other type matches on its display text. Example: "draft" keeps a document whose
            // Status is "Draft".
            void ApplyFilter()
            {
                var filterText = filterTextBox.Text.Trim();
                var filteredItems = string.IsNullOrWhiteSpace(filterText)
                    ? allItems
                    : allItems.Where(item => item.Value is ResumeDocumentRecord document
                        ? document.DisplayName.Contains(filterText, StringComparison.OrdinalIgnoreCase)
                          || (document.Description ?? string.Empty).Contains(filterText, StringComparison.OrdinalIgnoreCase)
                          || document.Status.Contains(filterText, StringComparison.OrdinalIgnoreCase)
                        : item.Display.Contains(filterText, StringComparison.OrdinalIgnoreCase)).ToArray();

                // BeginUpdate and EndUpdate stop the list from repainting once per added item.
                listBox.BeginUpdate();
                listBox.Items.Clear();
                foreach (var item in filteredItems)
                {
                    listBox.Items.Add(item);
                }

                // The first match is selected so OK returns an item without a click; with no
                // matches OK is disabled below.
                if (listBox.Items.Count > 0)
                {
                    listBox.SelectedIndex = 0;
                }

                listBox.EndUpdate();
                // Shows shown versus total, for example 3 of 12 after filtering.
                countLabel.Text = string.Format(
                    CultureInfo.CurrentCulture,
                    Localizer.Get("Label_MultiUserSelectionCountFormat"),
                    listBox.Items.Count,
                    allItems.Length);

                okButton.Enabled = listBox.Items.Count > 0;
            }

            // Runs once before TextChanged is wired so the list is filled when the dialog opens.
            ApplyFilter();
            filterTextBox.TextChanged += (_, _) => ApplyFilter();

            layout.Controls.Add(promptLabel, 0, 0);
            layout.Controls.Add(filterLabel, 0, 1);
            layout.Controls.Add(filterTextBox, 0, 2);
            layout.Controls.Add(listBox, 0, 3);
            layout.Controls.Add(countLabel, 0, 4);
            layout.Controls.Add(buttonsPanel, 0, 5);

            dialog.Controls.Add(layout);
            // Enter presses OK and Escape presses Cancel; each closes the dialog through its
            // DialogResult.
            dialog.AcceptButton = okButton;
            dialog.CancelButton = cancelButton;

            return dialog;
        }

        /// <summary>
        /// The current user's entry uses a separate localized format with name and identity key;
        /// every other user shows "Name (key)".
        /// </summary>
        private string FormatUserSelectionDisplay(UserRecord user)
        {
            var baseText = $"{user.DisplayName} ({user.IdentityKey})";
            return _currentUserContextHolder.Context?.UserId == user.Id
                ? string.Format(CultureInfo.CurrentCulture, Localizer.Get("Item_MultiUserCurrentUserFormat"), user.DisplayName, user.IdentityKey)
                : baseText;
        }

        /// <summary>
        /// UpdatedUtc is shown in local time.
        /// </summary>
        private static string FormatResumeSelectionDisplay(ResumeDocumentRecord document)
        {
            return string.Format(
                CultureInfo.CurrentCulture,
                Localizer.Get("Item_MultiUserResumeFormat"),
                document.DisplayName,
                document.Status,
                document.UpdatedUtc.ToLocalTime());
        }

        /// <summary>
        /// Fixed-size text prompt: returns the trimmed text on OK and null on cancel, so an empty
        /// string means OK with blank input.
        /// </summary>
        private string? PromptForText(string title, string labelText, string initialValue)
        {
            using var dialog = new Form
            {
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                Width = 520,
                Height = 170
            };

            var label = new Label
            {
                AutoSize = true,
                Left = 12,
                Top = 12,
                Text = labelText
            };

            var textBox = new TextBox
            {
                Left = 12,
                Top = 36,
                Width = 480,
                Text = initialValue
            };

            var okButton = new Button
            {
                Text = Localizer.Get("Button_OK"),
                DialogResult = DialogResult.OK,
                Left = 336,
                Top = 78,
                Width = 75
            };

            var cancelButton = new Button
            {
                Text = Localizer.Get("Button_Cancel"),
                DialogResult = DialogResult.Cancel,
                Left = 417,
                Top = 78,
                Width = 75
            };

            dialog.Controls.Add(label);
            dialog.Controls.Add(textBox);
            dialog.Controls.Add(okButton);
            dialog.Controls.Add(cancelButton);
            dialog.AcceptButton = okButton;
            dialog.CancelButton = cancelButton;

            return dialog.ShowDialog(this) == DialogResult.OK
                ? textBox.Text.Trim()
                : null;
        }

        /// <summary>
        /// Event handlers must return void, so these await the Task-returning methods.
        /// </summary>
        private async void viewerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await VisIViewer();
        }

        private async void visIViewerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await visIViewerToolStripMenuItem_ClickAsync();
        }

        private async void visINettleserToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await visINettleserToolStripMenuItem_ClickAsync();
        }

        /// <summary>
        /// This command previews RightTree and the other previews LeftTree; both go through
        /// VisDersomNoderEksisterer.
        /// </summary>
        private async Task visIViewerToolStripMenuItem_ClickAsync()
        {
            if (_customizePanel != null)
            {
                await VisDersomNoderEksisterer(_customizePanel.RightTree);
            }
        }

        private async Task visINettleserToolStripMenuItem_ClickAsync()
        {
            if (_customizePanel != null)
            {
                await VisDersomNoderEksisterer(_customizePanel.LeftTree);
            }
        }

        /// <summary>
        /// The busy cursor lasts for the whole call. An empty tree shows a message and stops; the
        /// status line changes only when the viewer reports success.
        /// </summary>
        private async Task VisDersomNoderEksisterer(TreeView view)
        {
            using var busyScope = new BusyCursorScope(this);
            if (view.Nodes.Count == 0)
            {
                MessageBox.Show(Localizer.Get("Msg_NoDataToShowInViewer"), Localizer.Get("Caption_NoData"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (await VisIViewerMedTreeviewData(view))
            {
                SetGeneralStatus(WorkflowGuidance.AfterPreviewOpened());
            }
        }

        /// <summary>
        /// Opens the viewer page without any in-memory data.
        /// </summary>
        private async Task<bool> VisIViewer()
        {
            var viewerDir = GetViewerDirectory();
            return await StartViewerServerAndOpenBrowser(viewerDir, _viewerFileName);
        }

        /// <summary>
        /// Serializes the tree and keeps its UTF-8 bytes in memory under a random key together with
        /// a random token; key, token and autoprint=1 go into the page's query string. Returns
        /// false when the viewer file or the JSON is missing.
        /// </summary>
        private async Task<bool> VisIViewerMedTreeviewData(TreeView viewWithData)
        {
            var viewerDir = GetViewerDirectory();
            if (!ViewerFileExists(viewerDir))
            {
                return false;
            }

            if (!TryBuildTreeViewJson(viewWithData, out var json))
            {
                return false;
            }

            // The "N" format gives 32 hex digits with no dashes, then ".json" is appended.
            var dataKey = $"{Guid.NewGuid():N}.json";
            // 16 random bytes become a 32-character hex token.
            var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var inMemoryPayloads = new Dictionary<string, ViewerServer.InMemoryPayload>(StringComparer.OrdinalIgnoreCase)
            {
                [dataKey] = new ViewerServer.InMemoryPayload(System.Text.Encoding.UTF8.GetBytes(json), accessToken)
            };
            // Records the directory used for this viewer start.
            _viewerDirectory = viewerDir;
            return await StartViewerServerAndOpenBrowser(viewerDir, $"{_viewerFileName}?data={dataKey}&t={accessToken}&autoprint=1", inMemoryPayloads);
        }

        /// <summary>
        /// Searches three startup roots in order; if none holds the viewer file, falls back to the
        /// web root folder under the base directory, which ViewerFileExists then reports as
        /// missing.
        /// </summary>
        private static string GetViewerDirectory()
        {
            var startupRoots = new[] { AppDomain.CurrentDomain.BaseDirectory, Application.StartupPath, Environment.CurrentDirectory };
            var viewerDir = ResolveViewerDirectory(startupRoots);
            return viewerDir ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _webRootFolderName);
        }

        /// <summary>
        /// The first candidate, under the earliest root, that contains the viewer file wins; later
        /// roots are tried only when earlier ones have none.
        /// </summary>
        private static string? ResolveViewerDirectory(params string[] roots)
        {
            foreach (var root in roots)
            {
                foreach (var candidate in EnumerateCandidatePaths(root))
                {
                    if (File.Exists(Path.Combine(candidate, _viewerFileName)))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        private static bool ViewerFileExists(string viewerDir)
        {
            if (File.Exists(Path.Combine(viewerDir, _viewerFileName)))
            {
                return true;
            }

            MessageBox.Show(Localizer.Get("Msg_CouldNotFindViewerFile"), Localizer.Get("Msg_FileNotFound"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Returns false without a message when the Customize panel is absent; serialization
        /// exceptions are logged, shown to the user and turned into false.
        /// </summary>
        private bool TryBuildTreeViewJson(TreeView viewWithData, out string json)
        {
            json = null;

            try
            {
                if (_customizePanel == null) return false;

                json = ConvertTreeViewChildrenForFile(viewWithData);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to write temporary resume JSON for viewer");
                MessageBox.Show(Localizer.Get("Msg_CouldNotOpenTemporaryFileForViewer"), Localizer.Get("Caption_Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
