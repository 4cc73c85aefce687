/*
 * Loads a CV file into the Customizer's left tree, checks role permissions for CV actions and
 * writes audit events for multi-user actions. OpenResumeFileAsync picks an import format and
 * either reads the file directly or imports it for a review dialog. Both routes end in
 * TryApplyResumeJsonToCustomize, which loads valid JSON into the left tree or parks invalid JSON
 * as pending input on the Validation tab. The _leftSource* snapshot fields let a later save spot a
 * source file that changed after loading. The _activeResume* fields record who owns the open CV,
 * which decides whether the own-CV or others'-CV permission applies. Every access check goes
 * through CanCurrentUser, and audit events are written only with a multi-user license, a signed-in
 * user context and an enabled SQLite profile.
 */
using System.Globalization;
using LanneVio.Abstractions;
using static LanneVio.Importer.Import;
using LanneVio.Persistence;
using LanneVio.Shared;
using LanneVio.SharedResources;
using LanneVio.Modules.AiCvManipulator;
using LanneVio.Modules.Cognitive;
using LanneVio.Modules.Customizer;
using LanneVio.Modules.Validator;
using LanneVio.Licensing;
using LanneVio.MyApplication;
using LanneVio.Updater;
using LanneVio.ViewerHost;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace LanneVio;

public partial class MainForm
{
    /// <summary>
    /// Returns true when the JSON passes validation and is loaded into the left tree, and false
    /// when it is parked as invalid pending input. The source snapshot is taken first, so a later
    /// save can detect a changed file in both outcomes.
    /// </summary>
    private bool TryApplyResumeJsonToCustomize(string resumeJson, string? sourcePath)
    {
        CaptureLeftSourceSnapshot(sourcePath);

        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            // Makes the current user the owner of the loaded CV and uses the file name without its
            // extension as the display name, so "C:\cv\cv1.json" becomes "cv1". A blank path
            // leaves the previous active context in place.
            SetActiveResumeContextToCurrentUser(Path.GetFileNameWithoutExtension(sourcePath));
        }

        if (!_jsonValidationHelper.ValidateAndReportJson(resumeJson, out _))
        {
            // Invalid JSON is kept as pending left input marked not valid, and the validator is
            // pointed at the Left side so it works on this input and not on the other side.
            _pendingLeftJson = resumeJson;
            _pendingLeftPath = sourcePath;
            _pendingLeftIsValid = false;
            _pendingLeftSource = PendingLeftSource.Customize;
            _leftSourcePath = sourcePath;

            EnsureValidationTab();
            ValidatorPanel.SetTarget(ValidatorTarget.Left);
            UpdatePendingLeftState();
            OpenValidationTab();
            SetGeneralStatus(WorkflowGuidance.AfterCustomizeSourceRoutedToValidation());
            return false;
        }

        // If the customize panel does not exist, nothing is populated, but the pending state is
        // still cleared and the method still returns true.
        _customizePanel?.PopulateLeftFromJson(resumeJson);
        TryAutoAddBasics();
        // After a successful load no pending input remains, while the source path stays recorded
        // for the save-time conflict check.
        _pendingLeftJson = null;
        _pendingLeftPath = null;
        _pendingLeftIsValid = false;
        _pendingLeftSource = PendingLeftSource.Customize;
        _leftSourcePath = sourcePath;
        UpdatePendingLeftState();
        // The flag is set before the tab is opened, and a second selection is scheduled, so the
        // Customize tab is asked for both now and later.
        _selectCustomizeAfterLoad = true;
        OpenCustomizeTab();
        ScheduleCustomizeTabSelection();
        SetGeneralStatus(WorkflowGuidance.AfterCustomizeSourceLoaded());
        return true;
    }

    /// <summary>
    /// Both values are cleared first, so a blank path or a missing file leaves them null. Null
    /// values turn off the conflict check in TryHandleLeftSourceConcurrencyConflict.
    /// </summary>
    private void CaptureLeftSourceSnapshot(string? path)
    {
        _leftSourceLastWriteUtc = null;
        _leftSourceLength = null;

        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return;
        }

        _leftSourceLastWriteUtc = info.LastWriteTimeUtc;
        _leftSourceLength = info.Length;
    }

    /// <summary>
    /// Returns true when the file no longer matches the snapshot: it was deleted, its UTC write
    /// time differs, or its length differs. For example, 2048 bytes at load and 2050 bytes now
    /// gives true. With a blank path or no snapshot it returns false, so files that were never
    /// captured are never blocked.
    /// </summary>
    private bool TryHandleLeftSourceConcurrencyConflict(string? path, bool showDialog)
    {
        if (string.IsNullOrWhiteSpace(path) || _leftSourceLastWriteUtc is null || _leftSourceLength is null)
        {
            return false;
        }

        var info = new FileInfo(path);
        var hasChanged = !info.Exists
                         || info.LastWriteTimeUtc != _leftSourceLastWriteUtc.Value
                         || info.Length != _leftSourceLength.Value;

        if (!hasChanged)
        {
            return false;
        }

        // The localized conflict text receives only the file name, not the full path.
        var message = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Localizer.Get("Validation_SaveConflict"),
            Path.GetFileName(path));

        SetGeneralStatus(message);
        _logger.LogWarning("Lagring stoppet fordi kildefilen {Path} ble endret etter innlasting.", path);

        // The status bar and the log are always updated, and the dialog is shown only when the
        // caller asks for it.
        if (showDialog)
        {
            MessageBox.Show(
                message,
                Localizer.Get("Validation_SaveCaption"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        return true;
    }

    /// <summary>
    /// Hvis autolegge er aktiv, legg «basics» i høyre tree når det finnes i kilden.
    /// </summary>
    private void TryAutoAddBasics()
    {
        // Without a customize panel there is no left tree to search.
        if (_customizePanel is null)
        {
            return;
        }

        // Comparing with true treats a missing config, missing settings and a false value the same
        // way, as switched off.
        if (_config?.Settings?.AutoBasics != true)
        {
            return;
        }

        // When no node with the text "basics" is found, the right tree is left unchanged.
        var basics = TreeViewHelper.FindNodeByText(_customizePanel.LeftTree.Nodes, "basics");
        if (basics is not null)
        {
            _customizePanel.AddToRightTree(basics);
        }
    }

    private OpenFileDialog CreateOpenFileDialog()
    {
        // FilterIndex is 1-based in WinForms, so the first filter entry is preselected.
        return new OpenFileDialog
        {
            Filter = BuildFilterStringOpenFile(),
            Title = Localizer.Get("Msg_ReadDataFromFile"),
            InitialDirectory = _defaultDocumentsPath,
            FilterIndex = 1
        };
    }

    /// <summary>
    /// The handler awaits the whole open flow, so dialogs and file work run in order on the UI
    /// context.
    /// </summary>
    private async void openToolStripMenuItem_Click(object? sender, EventArgs e)
    {
        await OpenResumeFileAsync();
    }

    /// <summary>
    /// Customizer ▸ Masterdata ▸ Open: reads a CV file through the import handler of the chosen
    /// format into the left tree. PDF and Word imports are shown for review first, and an approved
    /// review also approves the importer's structure profile.
    /// </summary>
    private async Task OpenResumeFileAsync()
    {
        // The dialog is disposed when the method returns, including after a cancel.
        using var openFileDialog = CreateOpenFileDialog();
        if (openFileDialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var fileName = openFileDialog.FileName;
        // A format registered for the chosen filter entry wins. Without one, DetectFormat guesses
        // from the filter index and the file name.
        var selectedFormat = TryGetSelectedFormat("import", openFileDialog.FilterIndex);
        var format = selectedFormat is null
            ? DetectFormat(openFileDialog.FilterIndex, fileName)
            : ResumeFormatHandlers.ToImportFormat(selectedFormat.Format.Id, fileName);

        await RunFileOperationAsync(async cancellationToken =>
        {
            var handler = _resumeFormatHandlers.GetImportHandler(format);
            // Formats that need no review are read straight to JSON. A null result means
            // TryReadResumeAsync has already shown the error, so nothing is applied.
            if (!ImportedResumeReviewPolicy.RequiresReview(handler.FormatId))
            {
                var json = await TryReadResumeAsync(fileName, format, cancellationToken);
                if (json is not null)
                {
                    TryApplyResumeJsonToCustomize(json, fileName);
                }

                return;
            }

            ImportedResume? imported;
            // Import errors other than cancellation are logged and shown here. Cancellation
            // propagates to RunFileOperationAsync.
            try
            {
                imported = await ResumeFileWorkflow.ImportAsync(handler, fileName, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Import failed for file {FileName}", fileName);
                ShowError(ex.Message);
                return;
            }

            // A null import result is reported as an unknown format.
            if (imported is null)
            {
                ShowUnknownFormatError();
                return;
            }

            // The review starts with no baseline JSON. Any result other than OK ends the flow
            // without applying anything.
            using var reviewDialog = new ImportedResumeReviewDialog(imported.Json, imported.Diagnostics, baselineJson: null);
            if (reviewDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            var reviewedJson = reviewDialog.ResumeJson;
            // Only a structure profile match flagged Selected is used, and FirstOrDefault takes
            // the first such match.
            var profile = imported.Diagnostics?.StructureProfileMatches?.FirstOrDefault(match => match.Selected);
            // The commit receives two callbacks: one applies the reviewed JSON to the Customizer,
            // and one approves the structure profile. Approval becomes a completed no-op when the
            // handler is not confirmable, no profile is selected or no source fingerprint exists.
            // Otherwise it records the file, fingerprint, profile and reviewed JSON.
            await ResumeFileWorkflow.CommitImportAsync(
                () => TryApplyResumeJsonToCustomize(reviewedJson, fileName),
                () => imported.ConfirmableHandler is null || profile is null || imported.Diagnostics?.SourceFingerprint is null
                    ? Task.CompletedTask
                    : ResumeFileWorkflow.ApproveAsync(
                        imported.ConfirmableHandler,
                        new ResumeStructureProfileApproval(fileName, imported.Diagnostics.SourceFingerprint, profile.ProfileId, profile.Label, reviewedJson),
                        cancellationToken),
                cancellationToken);
        });
    }

    /// <summary>
    /// A null result from the handler is turned into an exception, so it takes the same path as a
    /// read failure: show the unknown-format message, log the error, return null. Cancellation is
    /// rethrown. If an error arrives after cancellation was requested, it also surfaces as
    /// cancellation and not as a format error.
    /// </summary>
    private async Task<string> TryReadResumeAsync(string fileName, ImportFormat format, CancellationToken cancellationToken)
    {
        try
        {
            // A handler that gives no CV fails like an unreadable file.
            return await _resumeFormatHandlers.ReadResumeAsync(fileName, format, cancellationToken)
                ?? throw new InvalidDataException("The import handler gave no CV.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ShowError(Localizer.Get("Msg_UnknownFormat"));
            _logger.LogError(ex, "All known formats failed for file {FileName}", fileName);
            return null!;
        }
    }

    private static string? ShowUnknownFormatError()
    {
        ShowError(Localizer.Get("Msg_UnknownFormat"));
        return null;
    }

    /// <summary>
    /// When no caption is given, the localized error caption is used.
    /// </summary>
    private static void ShowError(string message, string? caption = null)
    {
        MessageBox.Show(message, caption ?? Localizer.Get("Caption_Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Permission is checked before and after the asynchronous prepare step, so a change in access
    /// during the prepare still stops the publish. Returns true only after publishing. Empty data,
    /// missing permission and write errors all return false.
    /// </summary>
    private async Task<bool> WriteToFileAsync(string jsonData, string fileName, CancellationToken cancellationToken)
    {
        if (!RequirePermission(ResolveExportPermissionForActiveResume()))
        {
            return false;
        }

        try
        {
            // Empty data returns false without any message.
            if (string.IsNullOrEmpty(jsonData))
            {
                return false;
            }

            // The prepared file is disposed when the method leaves, whether it was published or
            // not.
            using var preparedFile = await ResumeFileWorkflow.PrepareFileAsync(fileName, jsonData, cancellationToken);

            // A cancel requested during the prepare stops the method before the second permission
            // check and the publish.
            cancellationToken.ThrowIfCancellationRequested();

            if (!RequirePermission(ResolveExportPermissionForActiveResume()))
            {
                return false;
            }

            preparedFile.Publish(cancellationToken);

            // The audit event comes after publishing, and TryWriteAuditEvent writes it only in
            // multi-user mode.
            TryWriteAuditEvent(
                "export_file_saved",
                "File",
                fileName,
                "Exported resume data was written to disk.");
            MessageBox.Show(
                string.Format(Localizer.Get("Msg_CustomCVSaved"), fileName),
                Localizer.Get("Msg_CustomCVSaved"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            SetGeneralStatus(WorkflowGuidance.AfterExportSaved());

            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // An error raised after cancellation was requested is turned into cancellation and not
            // reported as a save error.
            cancellationToken.ThrowIfCancellationRequested();

            MessageBox.Show(
                string.Format(Localizer.Get("Msg_SaveFileError"), ex.Message),
                Localizer.Get("Caption_ErrorDuringSave"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            _logger.LogError(ex, "Failed to write resume data to {FileName}.", fileName);

            return false;
        }
    }

    private void UpdateMultiUserMenuState()
    {
        // Create and open need a user context plus either of two permissions. Save also needs an
        // active database document, and its permission depends on who owns the open CV.
        var canCreateResume = CanCreateMultiUserResume();
        var canOpenResume = CanOpenMultiUserResume();
        var canSaveResume = LicensedFeatures.IsMultiUserFeatureLicensed(_license)
                            && _activeResumeDocumentId is not null
                            && CanCurrentUser(ResolveSavePermissionForActiveResume());
        // Both administration items follow the license alone. The ManageMultiUser permission is
        // checked when the item is clicked.
        var canManageUsersMenu = LicensedFeatures.IsMultiUserFeatureLicensed(_license);
        var canManageUsersAction = LicensedFeatures.IsMultiUserFeatureLicensed(_license);

        _multiUserCreateResumeToolStripMenuItem.Enabled = canCreateResume;
        _multiUserOpenResumeToolStripMenuItem.Enabled = canOpenResume;
        _multiUserSaveResumeToolStripMenuItem.Enabled = canSaveResume;
        _administrationToolStripMenuItem.Enabled = canManageUsersMenu;
        _userAdministrationToolStripMenuItem.Enabled = canManageUsersAction;
    }

    private void UpdateMultiUserStatusIndicator()
    {
        var isLicensed = LicensedFeatures.IsMultiUserFeatureLicensed(_license);
        // The label stays visible in every mode; only its text changes.
        _multiUserStatusLabel.Available = true;

        if (!isLicensed)
        {
            _multiUserStatusLabel.Text = Localizer.Get("Status_SingleUserMode");
            return;
        }

        var context = _currentUserContextHolder.Context;
        if (context is null)
        {
            _multiUserStatusLabel.Text = Localizer.Get("Status_MultiUserMode");
            return;
        }

        // A blank display name falls back to the identity key. Roles are mapped to display names
        // and joined with ", ", so "Administrator" and "ReadOnly" show as their two localized
        // names.
        var displayName = string.IsNullOrWhiteSpace(context.DisplayName) ? context.IdentityKey : context.DisplayName;
        var roles = string.Join(", ", context.RoleNames.Select(GetRoleDisplayName));
        _multiUserStatusLabel.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Localizer.Get("Status_MultiUserModeWithUserFormat"), displayName, roles);
    }

    private void UpdateActiveResumeStatusIndicator()
    {
        // The label is hidden unless multi-user is licensed and an owner display name is set.
        var hasActiveResume = LicensedFeatures.IsMultiUserFeatureLicensed(_license)
                              && !string.IsNullOrWhiteSpace(_activeResumeOwnerDisplayName);

        if (!hasActiveResume)
        {
            _activeResumeStatusLabel.Available = false;
            _activeResumeStatusLabel.Text = string.Empty;
            return;
        }

        _activeResumeStatusLabel.Available = true;
        _activeResumeStatusLabel.Text = BuildActiveResumeStatusText();
    }

    private void ApplyRoleBasedAccessState()
    {
        // Save permission is resolved against the owner of the active CV, so the same user may see
        // the save items enabled for their own CV and disabled for another user's CV.
        var canSaveOwnCv = CanCurrentUser(ResolveSavePermissionForActiveResume());

        settingsToolStripMenuItem.Enabled = CanCurrentUser(AppPermission.ManageSettings);
        installerLisensToolStripMenuItem.Enabled = CanCurrentUser(AppPermission.InstallLicense);
        toolStripMenuItem8.Enabled = canSaveOwnCv;
        _aiCustomizerTailoredSaveToolStripMenuItem.Enabled = canSaveOwnCv;

        // The pending state, the indicator and the multi-user menus all depend on permissions, so
        // they are refreshed together with the menu items.
        UpdatePendingLeftState();
        UpdateActiveResumeStatusIndicator();
        UpdateMultiUserMenuState();
    }

    private bool CanCurrentUser(AppPermission permission)
    {
        // The user context is revalidated before every check, so each answer is based on a
        // refreshed context.
        RevalidateCurrentUserContextForAccessChecks();
        return RoleBasedAccessEvaluator.HasPermission(_license, _currentUserContextHolder.Context, permission);
    }

    private bool CanCreateMultiUserResume()
    {
        return LicensedFeatures.IsMultiUserFeatureLicensed(_license)
               && _currentUserContextHolder.Context is not null
               && (CanCurrentUser(AppPermission.SaveOwnCv) || CanCurrentUser(AppPermission.CreateCvForOthers));
    }

    private bool CanOpenMultiUserResume()
    {
        return LicensedFeatures.IsMultiUserFeatureLicensed(_license)
               && _currentUserContextHolder.Context is not null
               && (CanCurrentUser(AppPermission.EditOwnCv) || CanCurrentUser(AppPermission.EditCvForOthers));
    }

    /// <summary>
    /// True only when multi-user is licensed, a user is signed in, an owner is recorded and that
    /// owner differs from the current user. An unknown owner counts as the user's own CV.
    /// </summary>
    private bool IsEditingOtherUsersResume()
    {
        var context = _currentUserContextHolder.Context;
        return LicensedFeatures.IsMultiUserFeatureLicensed(_license)
               && context is not null
               && _activeResumeOwnerUserId.HasValue
               && _activeResumeOwnerUserId.Value != context.UserId;
    }

    private AppPermission ResolveEditPermissionForActiveResume()
    {
        return IsEditingOtherUsersResume()
            ? AppPermission.EditCvForOthers
            : AppPermission.EditOwnCv;
    }

    private AppPermission ResolveSavePermissionForActiveResume()
    {
        return IsEditingOtherUsersResume()
            ? AppPermission.SaveCvForOthers
            : AppPermission.SaveOwnCv;
    }

    private AppPermission ResolveExportPermissionForActiveResume()
    {
        // Exporting one's own CV needs SaveOwnCv, since no separate own-CV export permission is
        // used here.
        return IsEditingOtherUsersResume()
            ? AppPermission.ExportCvForOthers
            : AppPermission.SaveOwnCv;
    }

    /// <summary>
    /// A null document resets the context to the current user with no database document. Otherwise
    /// the owner name is taken from ownerUser, then from the document's OwnerUser, then from the
    /// previous value. Both paths clear the reload flag and reapply access state.
    /// </summary>
    private void SetActiveResumeContext(ResumeDocumentRecord? document, UserRecord? ownerUser = null)
    {
        if (document is null)
        {
            _activeResumeDocumentId = null;
            _activeResumeRevision = null;
            _activeResumeOwnerUserId = _currentUserContextHolder.Context?.UserId;
            _activeResumeOwnerDisplayName = _currentUserContextHolder.Context?.DisplayName;
            _activeResumeDocumentDisplayName = null;
            _activeResumeRequiresReload = false;
            ApplyRoleBasedAccessState();
            return;
        }

        _activeResumeDocumentId = document.Id;
        _activeResumeRevision = document.Revision;
        _activeResumeOwnerUserId = document.OwnerUserId;
        _activeResumeOwnerDisplayName = ownerUser?.DisplayName ?? document.OwnerUser?.DisplayName ?? _activeResumeOwnerDisplayName;
        _activeResumeDocumentDisplayName = document.DisplayName;
        _activeResumeRequiresReload = false;
        ApplyRoleBasedAccessState();
    }

    /// <summary>
    /// Used for file-based loads: no database document or revision, and the current user is the
    /// owner.
    /// </summary>
    private void SetActiveResumeContextToCurrentUser(string? documentDisplayName = null)
    {
        var context = _currentUserContextHolder.Context;
        _activeResumeDocumentId = null;
        _activeResumeRevision = null;
        _activeResumeOwnerUserId = context?.UserId;
        _activeResumeOwnerDisplayName = context?.DisplayName;
        _activeResumeDocumentDisplayName = documentDisplayName;
        _activeResumeRequiresReload = false;
        ApplyRoleBasedAccessState();
    }

    private void HandleActiveResumeConcurrencyConflict()
    {
        // The audit event is written only on the first conflict, until a new context clears the
        // reload flag, so repeated save attempts log one event. The warning dialog appears every
        // time.
        if (!_activeResumeRequiresReload)
        {
            WriteMultiUserResumeSaveConflictAuditEvent();
        }

        _activeResumeRequiresReload = true;
        ShowMultiUserResumeConcurrencyConflict();
    }

    private void ShowMultiUserResumeConcurrencyConflict()
    {
        var statusText = Localizer.Get("Msg_MultiUserResumeConcurrencyConflict");
        SetGeneralStatus(statusText);

        MessageBox.Show(
            this,
            statusText,
            Localizer.Get("Caption_MultiUser"),
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    private void TryWriteAuditEvent(string eventType, string targetType, string targetKey, string details)
    {
        // Returns quietly when multi-user is not licensed, no user is signed in or no usable
        // SQLite profile exists.
        if (!LicensedFeatures.IsMultiUserFeatureLicensed(_license))
        {
            return;
        }

        var context = _currentUserContextHolder.Context;
        if (context is null)
        {
            return;
        }

        var profile = ResolveAuditDatabaseProfile();
        if (profile is null)
        {
            return;
        }

        try
        {
            // A new repository is created for each event. Failures are logged as warnings and not
            // rethrown, so a failed audit never interrupts the action that triggered it.
            var repository = new LocalAuditLogRepository(profile);
            repository.WriteEvent(
                eventType,
                context.IdentityProvider,
                context.IdentityKey,
                targetType,
                targetKey,
                details);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Kunne ikke skrive audit-hendelse '{EventType}' fra MainForm: {Message}", eventType, ex.Message);
        }
    }

    private void WriteMultiUserManagementOpenedAuditEvent(int userCount)
    {
        TryWriteAuditEvent(
            "multiuser_management_opened",
            "MultiUserAdministration",
            "local-database",
            $"Multi-user management dialog was opened for {userCount} local users.");
    }

    private void WriteMultiUserUserAccessUpdatedAuditEvent(int userId, string identityProvider, string identityKey, bool isActive, IReadOnlyList<string> roleNames)
    {
        var sortedRoles = string.Join(",", roleNames.OrderBy(x => x, StringComparer.Ordinal));
        var targetKey = (identityProvider + ":" + identityKey).ToUpperInvariant();
        var details = string.IsNullOrWhiteSpace(sortedRoles)
            ? $"UserId={userId}; Active={isActive}; Roles=<none>."
            : $"UserId={userId}; Active={isActive}; Roles={sortedRoles}.";

        TryWriteAuditEvent(
            "multiuser_user_access_updated",
            "User",
            targetKey,
            details);
    }

    private void WriteMultiUserManagementConflictAuditEvent(int userId)
    {
        TryWriteAuditEvent(
            "multiuser_user_access_update_conflict",
            "User",
            userId.ToString(CultureInfo.InvariantCulture),
            "User access update was stopped because another session had already saved a newer revision.");
    }

    private void WriteMultiUserResumeSaveConflictAuditEvent()
    {
        // Without a database document id there is no target key, so nothing is audited.
        if (_activeResumeDocumentId is null)
        {
            return;
        }

        TryWriteAuditEvent(
            "resume_document_save_conflict",
            "ResumeDocument",
            _activeResumeDocumentId.Value.ToString(CultureInfo.InvariantCulture),
            "Resume save was stopped because another session had already saved a newer revision.");
    }

    private DatabaseProfileSettings? ResolveAuditDatabaseProfile()
    {
        if (_config?.Database is null)
        {
            return null;
        }

        // The effective profile comes from the active profile name and the database path in
        // settings.
        var profile = _config.Database.ResolveEffectiveProfile(
            _config.Settings?.ActiveDatabaseProfile,
            _config.Settings?.DatabasePath);

        // Only an enabled profile with the Sqlite provider, matched case-insensitively, and a
        // non-blank database path is usable. A null return turns off auditing and blocks the
        // multi-user dialogs in this class.
        if (!profile.Enabled ||
            !string.Equals(profile.Provider, "Sqlite", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(profile.DatabasePath))
        {
            return null;
        }

        return profile;
    }

    /// <summary>
    /// Lists all users, including inactive ones, and all roles, then passes create, update and
    /// delete callbacks that run against the same repository. After the dialog closes, the current
    /// user's context is reloaded and access state reapplied, since that user's own roles may have
    /// changed.
    /// </summary>
    private void OpenMultiUserManagementDialog()
    {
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

        var repository = new LocalAccessRepository(profile);
        var users = repository.ListUsers(activeOnly: false);
        WriteMultiUserManagementOpenedAuditEvent(users.Count);
        var userItems = new List<MultiUserManagementDialog.MultiUserManagementUserItem>();
        // Role names are looked up separately for each listed user.
        userItems.AddRange(users.Select(user => new MultiUserManagementDialog.MultiUserManagementUserItem(
            user.Id,
            user.IdentityProvider,
            user.IdentityKey,
            user.DisplayName,
            user.IsActive,
            repository.GetRoleNames(user.IdentityProvider, user.IdentityKey),
            user.Revision)));

        var roleItems = new List<MultiUserManagementDialog.MultiUserManagementRoleItem>();
        roleItems.AddRange(repository
            .ListRoleNames()
            .Select(roleName => new MultiUserManagementDialog.MultiUserManagementRoleItem(roleName, GetRoleDisplayName(roleName))));

        using var dialog = new MultiUserManagementDialog(
            userItems,
            roleItems,
            _currentUserContextHolder.Context?.UserId,
            request =>
            {
                var created = repository.CreateUser(
                    request.IdentityProvider,
                    request.IdentityKey,
                    request.DisplayName,
                    request.IsActive,
                    request.RoleNames,
                    _currentUserContextHolder.Context?.UserId);

                // The created item uses the role names from the request, while the update path
                // reads them back from the repository.
                return new MultiUserManagementDialog.MultiUserManagementUserItem(
                    created.Id,
                    created.IdentityProvider,
                    created.IdentityKey,
                    created.DisplayName,
                    created.IsActive,
                    request.RoleNames,
                    created.Revision);
            },
            request =>
            {
                UserRecord updated;
                try
                {
                    // ExpectedRevision makes the update fail if another session saved the user
                    // first. That conflict is audited and rethrown as the dialog's own conflict
                    // exception.
                    updated = repository.UpdateUserAccess(
                        request.UserId,
                        request.DisplayName,
                        request.IsActive,
                        request.RoleNames,
                        request.ExpectedRevision,
                        _currentUserContextHolder.Context?.UserId);
                }
                catch (LocalConcurrencyConflictException)
                {
                    WriteMultiUserManagementConflictAuditEvent(request.UserId);
                    throw new MultiUserManagementConflictException();
                }
                var updatedItem = new MultiUserManagementDialog.MultiUserManagementUserItem(
                    updated.Id,
                    updated.IdentityProvider,
                    updated.IdentityKey,
                    updated.DisplayName,
                    updated.IsActive,
                    repository.GetRoleNames(updated.IdentityProvider, updated.IdentityKey),
                    updated.Revision);

                WriteMultiUserUserAccessUpdatedAuditEvent(
                    updatedItem.UserId,
                    updatedItem.IdentityProvider,
                    updatedItem.IdentityKey,
                    updatedItem.IsActive,
                    updatedItem.RoleNames);

                return updatedItem;
            },
            request =>
            {
                // Delete also checks the expected revision.
                repository.DeleteUser(request.UserId, request.ExpectedRevision);
            });

        dialog.ShowDialog(this);
        RefreshCurrentUserContextFromDatabase(profile);
        ApplyRoleBasedAccessState();
    }

    private bool RequirePermission(AppPermission permission)
    {
        if (CanCurrentUser(permission))
        {
            return true;
        }

        // The denial names the missing permission through its localized display name.
        MessageBox.Show(
            this,
            string.Format(CultureInfo.CurrentCulture, Localizer.Get("Msg_AccessDeniedFormat"), GetPermissionDisplayName(permission)),
            Localizer.Get("Caption_AccessDenied"),
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);

        return false;
    }

    private static string GetPermissionDisplayName(AppPermission permission)
    {
        return permission switch
        {
            AppPermission.EditOwnCv => Localizer.Get("Permission_EditOwnCv"),
            AppPermission.SaveOwnCv => Localizer.Get("Permission_SaveOwnCv"),
            AppPermission.CreateCvForOthers => Localizer.Get("Permission_CreateCvForOthers"),
            AppPermission.EditCvForOthers => Localizer.Get("Permission_EditCvForOthers"),
            AppPermission.SaveCvForOthers => Localizer.Get("Permission_SaveCvForOthers"),
            AppPermission.ExportCvForOthers => Localizer.Get("Permission_ExportCvForOthers"),
            AppPermission.SaveData => Localizer.Get("Permission_SaveOwnCv"),
            AppPermission.EditJson => Localizer.Get("Permission_EditOwnCv"),
            AppPermission.ManageSettings => Localizer.Get("Permission_ManageSettings"),
            AppPermission.InstallLicense => Localizer.Get("Permission_InstallLicense"),
            AppPermission.ManageMultiUser => Localizer.Get("Permission_ManageMultiUser"),
            _ => permission.ToString()
        };
    }

    private static string GetRoleDisplayName(string roleName)
    {
        return roleName switch
        {
            "Administrator" => Localizer.Get("RoleName_Administrator"),
            "CvManager" => Localizer.Get("RoleName_CvManager"),
            "StandardUser" => Localizer.Get("RoleName_StandardUser"),
            "ReadOnly" => Localizer.Get("RoleName_ReadOnly"),
            _ => roleName
        };
    }

    private void UserAdministrationToolStripMenuItem_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.ManageMultiUser))
        {
            return;
        }

        OpenMultiUserManagementDialog();
    }

    private void MultiUserCreateResumeToolStripMenuItem_Click(object? sender, EventArgs e)
    {
        var currentUser = _currentUserContextHolder.Context;
        if (currentUser is null)
        {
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

        var repository = new LocalAccessRepository(profile);
        var users = repository.ListUsers();
        // Only the users returned by ListUsers with its default arguments are offered, and
        // cancelling the picker ends the action.
        var selectedUser = PromptForUserSelection(users);
        if (selectedUser is null)
        {
            return;
        }

        // Creating a CV for oneself needs SaveOwnCv, and creating one for anyone else needs
        // CreateCvForOthers.
        var requiredPermission = selectedUser.Id == currentUser.UserId
            ? AppPermission.SaveOwnCv
            : AppPermission.CreateCvForOthers;

        if (!RequirePermission(requiredPermission))
        {
            return;
        }

        // The suggested title is built from the selected user's display name. A blank or cancelled
        // title aborts before anything is created.
        var title = PromptForText(
            Localizer.Get("Caption_MultiUserCreateResume"),
            Localizer.Get("Label_MultiUserResumeName"),
            string.Format(CultureInfo.CurrentCulture, Localizer.Get("Default_MultiUserResumeNameFormat"), selectedUser.DisplayName));

        if (string.IsNullOrWhiteSpace(title))
        {
            return;
        }

        try
        {
            var documentRepository = new LocalResumeDocumentRepository(profile);
            // The new document starts as an empty JSON object with status Draft. It is owned by
            // the selected user and created by the current user.
            var document = documentRepository.CreateDocument(
                selectedUser.Id,
                currentUser.UserId,
                title,
                contentJson: "{}",
                status: "Draft");

            // The document is loaded into the Customizer before the audit event is written. Any
            // failure in either step is shown in the error dialog.
            LoadResumeDocumentIntoCustomize(document, selectedUser);
            TryWriteAuditEvent(
                "resume_document_created",
                "ResumeDocument",
                document.Id.ToString(CultureInfo.InvariantCulture),
                $"Resume document '{document.DisplayName}' was created for '{selectedUser.DisplayName}'.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                string.Format(CultureInfo.CurrentCulture, Localizer.Get("Msg_MultiUserResumeCreateFailedFormat"), ex.Message),
                Localizer.Get("Caption_MultiUser"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
