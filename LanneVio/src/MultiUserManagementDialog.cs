/*
 * Shows the local users in a list on the left and an edit form on the right. The dialog keeps its
 * own copy of the users, which it rebuilds into the ListView after every successful create, update
 * or delete. Selecting a row fills the form through ShowSelectedUser and locks the identity
 * fields. When no row is selected, StartNewUser resets the form, so Save creates a user instead of
 * updating one. SaveUser and DeleteSelectedUser send request records to the caller's callbacks
 * inside TryRun, and the local list changes only after a callback returns. Role checkboxes wrap
 * role records in SelectionListItem and are matched to users by RoleName with ordinal comparison.
 */
using System.Globalization;
using LanneVio.Shared;

namespace LanneVio;

/// <summary>
/// Lists the local users and lets an administrator create users, change a user's name, active
/// flag and roles, and delete users. All writes go through the callbacks the caller passes; an
/// error a callback throws is shown and leaves the list as it was.
/// </summary>
internal sealed class MultiUserManagementDialog : Form
{
    /// <summary>
    /// Private copy of the constructor's users. SaveUser replaces or appends entries and
    /// DeleteSelectedUser removes them, so the caller's list is never changed here.
    /// </summary>
    private readonly List<MultiUserManagementUserItem> _users;
    /// <summary>
    /// Role catalogue that fixes the order of the role checkboxes and the order of the names in the
    /// roles column.
    /// </summary>
    private readonly IReadOnlyList<MultiUserManagementRoleItem> _roles;
    /// <summary>
    /// Compared with each row's UserId to bold the signed-in user. When this is null, no int UserId
    /// equals it, so no row is bold.
    /// </summary>
    private readonly int? _currentUserId;
    /// <summary>
    /// The create and update callbacks return the stored user, which replaces the dialog's copy.
    /// Its Revision is then current for the next update or delete.
    /// </summary>
    private readonly Func<MultiUserManagementCreateUserRequest, MultiUserManagementUserItem> _createUser;
    private readonly Func<MultiUserManagementUpdateUserRequest, MultiUserManagementUserItem> _updateUser;
    private readonly Action<MultiUserManagementDeleteUserRequest> _deleteUser;

    private readonly ListView _userListView;
    private readonly TextBox _identityProviderTextBox;
    private readonly TextBox _identityKeyTextBox;
    private readonly TextBox _displayNameTextBox;
    private readonly CheckBox _isActiveCheckBox;
    private readonly CheckedListBox _rolesListBox;
    private readonly Button _deleteButton;

    public MultiUserManagementDialog(
        IReadOnlyList<MultiUserManagementUserItem> users,
        IReadOnlyList<MultiUserManagementRoleItem> roles,
        int? currentUserId,
        Func<MultiUserManagementCreateUserRequest, MultiUserManagementUserItem> createUser,
        Func<MultiUserManagementUpdateUserRequest, MultiUserManagementUserItem> updateUser,
        Action<MultiUserManagementDeleteUserRequest> deleteUser)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(roles);
        // Copies the users into a new list so that later Add, Remove and replace calls never touch
        // the caller's collection.
        _users = [.. users];
        _roles = roles;
        _currentUserId = currentUserId;
        _createUser = createUser ?? throw new ArgumentNullException(nameof(createUser));
        _updateUser = updateUser ?? throw new ArgumentNullException(nameof(updateUser));
        _deleteUser = deleteUser ?? throw new ArgumentNullException(nameof(deleteUser));

        Text = Localizer.Get("Caption_MultiUserManagement");
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(820, 480);
        MinimumSize = new Size(700, 420);

        // MultiSelect is off, so SelectedUser only ever reads one row. HideSelection is off so the
        // row stays highlighted while the edit fields have focus.
        _userListView = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false
        };
        // The column order must match the order of the subitem texts built in FillUserList: name,
        // key, active mark, roles.
        _userListView.Columns.Add(Localizer.Get("Label_MultiUserDisplayName"), 120);
        _userListView.Columns.Add(Localizer.Get("Label_MultiUserIdentityKey"), 120);
        _userListView.Columns.Add(Localizer.Get("Label_MultiUserActive"), 50);
        _userListView.Columns.Add(Localizer.Get("Label_MultiUserRoles"), 130);
        // This event also fires when the selection is cleared; ShowSelectedUser then returns and
        // leaves the form as it is.
        _userListView.SelectedIndexChanged += (_, _) => ShowSelectedUser();

        _identityProviderTextBox = new TextBox { Dock = DockStyle.Fill };
        _identityKeyTextBox = new TextBox { Dock = DockStyle.Fill };
        _displayNameTextBox = new TextBox { Dock = DockStyle.Fill };
        _isActiveCheckBox = new CheckBox { Text = Localizer.Get("Label_MultiUserActive"), AutoSize = true };
        // CheckOnClick lets one click toggle a role. IntegralHeight off lets the box fill its
        // table row exactly.
        _rolesListBox = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        // Each checkbox index equals the role's index in _roles. ShowSelectedUser and StartNewUser
        // walk the boxes by that index.
        foreach (var role in _roles)
        {
            _rolesListBox.Items.Add(new SelectionListItem<MultiUserManagementRoleItem>(role, role.DisplayName));
        }

        var newButton = new Button { Text = Localizer.Get("Button_MultiUserNew"), AutoSize = true };
        var saveButton = new Button { Text = Localizer.Get("Button_MultiUserSave"), AutoSize = true };
        _deleteButton = new Button { Text = Localizer.Get("Button_MultiUserDelete"), AutoSize = true };
        // Its Cancel DialogResult closes the dialog. Because it is also set as CancelButton below,
        // Esc does the same.
        var closeButton = new Button { Text = Localizer.Get("Button_Close"), AutoSize = true, DialogResult = DialogResult.Cancel };
        newButton.Click += (_, _) => StartNewUser();
        saveButton.Click += (_, _) => SaveUser();
        _deleteButton.Click += (_, _) => DeleteSelectedUser();

        // Five rows hold provider, key, name, active flag and roles. The first four size to their
        // content and the last takes the remaining height, so the role list stretches.
        var editLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5 };
        editLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        editLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var row = 0; row < 4; row++)
        {
            editLayout.RowStyles.Add(new RowStyle());
        }

        editLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        editLayout.Controls.Add(CreateLabel("Label_MultiUserIdentityProvider"), 0, 0);
        editLayout.Controls.Add(_identityProviderTextBox, 1, 0);
        editLayout.Controls.Add(CreateLabel("Label_MultiUserIdentityKey"), 0, 1);
        editLayout.Controls.Add(_identityKeyTextBox, 1, 1);
        editLayout.Controls.Add(CreateLabel("Label_MultiUserDisplayName"), 0, 2);
        editLayout.Controls.Add(_displayNameTextBox, 1, 2);
        // The checkbox carries its own text, so column 0 of row 3 stays empty.
        editLayout.Controls.Add(_isActiveCheckBox, 1, 3);
        editLayout.Controls.Add(CreateLabel("Label_MultiUserRoles"), 0, 4);
        editLayout.Controls.Add(_rolesListBox, 1, 4);

        // RightToLeft flow places the first added button at the right edge, so the buttons read
        // New, Save, Delete, Close from left to right.
        var buttonsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttonsPanel.Controls.Add(closeButton);
        buttonsPanel.Controls.Add(_deleteButton);
        buttonsPanel.Controls.Add(saveButton);
        buttonsPanel.Controls.Add(newButton);

        // The list takes 55% of the width and the editor 45%, with the button row spanning both
        // columns beneath them.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(8) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle());
        layout.Controls.Add(_userListView, 0, 0);
        layout.Controls.Add(editLayout, 1, 0);
        layout.Controls.Add(buttonsPanel, 0, 1);
        layout.SetColumnSpan(buttonsPanel, 2);
        Controls.Add(layout);
        CancelButton = closeButton;

        // No user id is passed, so nothing is selected and FillUserList ends in StartNewUser; the
        // dialog opens with an empty form for a new user.
        FillUserList(null);
    }

    private static Label CreateLabel(string key)
    {
        return new Label { Text = Localizer.Get(key), AutoSize = true, Anchor = AnchorStyles.Left };
    }

    /// <summary>
    /// Reads the record stored in the row's Tag by FillUserList, or returns null when no row is
    /// selected.
    /// </summary>
    private MultiUserManagementUserItem? SelectedUser
        => _userListView.SelectedItems.Count > 0 ? _userListView.SelectedItems[0].Tag as MultiUserManagementUserItem : null;

    /// <summary>
    /// Rebuilds every row from _users and selects the row whose UserId equals selectUserId. A null
    /// id, or an id not in the list, leaves nothing selected, and the form is reset for a new user.
    /// </summary>
    private void FillUserList(int? selectUserId)
    {
        _userListView.BeginUpdate();
        _userListView.Items.Clear();
        foreach (var user in _users)
        {
            // Display names follow the order of _roles, not the user's order. Role names that
            // match no catalogue role are dropped. For example, a user with roles b then a, in a
            // catalogue ordered a, b, shows A, B.
            var roleNames = _roles.Where(role => user.RoleNames.Contains(role.RoleName, StringComparer.Ordinal)).Select(role => role.DisplayName);
            var listItem = new ListViewItem(new[]
            {
                user.DisplayName,
                user.IdentityKey,
                user.IsActive ? "\u2713" : string.Empty,
                string.Join(", ", roleNames)
            })
            {
                // Holding the record itself lets SelectedUser read it back, and lets
                // DeleteSelectedUser remove the very same instance from _users.
                Tag = user
            };

            // The signed-in user's own row is shown in bold.
            if (user.UserId == _currentUserId)
            {
                listItem.Font = new Font(_userListView.Font, FontStyle.Bold);
            }

            _userListView.Items.Add(listItem);
            // Only the row matching selectUserId ends up selected; all others are set unselected
            // as they are added.
            listItem.Selected = user.UserId == selectUserId;
        }

        _userListView.EndUpdate();
        // Items.Clear drops any earlier selection. Without a match, StartNewUser clears the fields
        // and disables Delete, so the form shows no stale values.
        if (_userListView.SelectedItems.Count == 0)
        {
            StartNewUser();
        }
    }

    /// <summary>
    /// Returns early when no row is selected, so clearing the selection (as StartNewUser does) does
    /// not blank the fields.
    /// </summary>
    private void ShowSelectedUser()
    {
        var user = SelectedUser;
        if (user is null)
        {
            return;
        }

        // The identity of a stored user is not changed here, only its name, state and roles.
        _identityProviderTextBox.Text = user.IdentityProvider;
        _identityKeyTextBox.Text = user.IdentityKey;
        // Provider and key are read-only for stored users because the update request carries
        // neither, so edits there would have no effect.
        _identityProviderTextBox.ReadOnly = true;
        _identityKeyTextBox.ReadOnly = true;
        _displayNameTextBox.Text = user.DisplayName;
        _isActiveCheckBox.Checked = user.IsActive;
        // Checks each role whose RoleName appears in the user's RoleNames, using case-sensitive
        // ordinal comparison, and unchecks all the others.
        for (var index = 0; index < _rolesListBox.Items.Count; index++)
        {
            var role = ((SelectionListItem<MultiUserManagementRoleItem>)_rolesListBox.Items[index]).Value;
            _rolesListBox.SetItemChecked(index, user.RoleNames.Contains(role.RoleName, StringComparer.Ordinal));
        }

        // Delete is enabled only while a stored user is shown.
        _deleteButton.Enabled = true;
    }

    /// <summary>
    /// Clearing the selection first makes SelectedUser null, so the next Save sends a create
    /// request. A new user starts with the default provider, editable identity fields, the active
    /// flag set and no roles.
    /// </summary>
    private void StartNewUser()
    {
        _userListView.SelectedItems.Clear();
        _identityProviderTextBox.Text = WindowsIdentityProvider.ProviderName;
        _identityKeyTextBox.Text = string.Empty;
        _identityProviderTextBox.ReadOnly = false;
        _identityKeyTextBox.ReadOnly = false;
        _displayNameTextBox.Text = string.Empty;
        _isActiveCheckBox.Checked = true;
        for (var index = 0; index < _rolesListBox.Items.Count; index++)
        {
            _rolesListBox.SetItemChecked(index, false);
        }

        _deleteButton.Enabled = false;
    }

    /// <summary>
    /// Returns the RoleName of each checked role in checkbox order, which is the _roles order.
    /// </summary>
    private IReadOnlyList<string> CheckedRoleNames()
    {
        return _rolesListBox.CheckedItems
            .Cast<SelectionListItem<MultiUserManagementRoleItem>>()
            .Select(item => item.Value.RoleName)
            .ToList();
    }

    private void SaveUser()
    {
        // Read before TryRun, so the action decides between create and update from the selection
        // at the moment Save was clicked.
        var selected = SelectedUser;
        TryRun(() =>
        {
            // A create sends the provider and key from the text boxes. An update sends only name,
            // active flag and roles, keyed by UserId, with the shown Revision as the expected
            // revision.
            var saved = selected is null
                ? _createUser(new MultiUserManagementCreateUserRequest(
                    _identityProviderTextBox.Text,
                    _identityKeyTextBox.Text,
                    _displayNameTextBox.Text,
                    _isActiveCheckBox.Checked,
                    CheckedRoleNames()))
                : _updateUser(new MultiUserManagementUpdateUserRequest(
                    selected.UserId,
                    _displayNameTextBox.Text,
                    _isActiveCheckBox.Checked,
                    CheckedRoleNames(),
                    selected.Revision));

            // The returned user replaces the entry with the same UserId, or is appended when it is
            // new. Either way its new Revision is what the next update or delete sends.
            var index = _users.FindIndex(user => user.UserId == saved.UserId);
            if (index >= 0)
            {
                _users[index] = saved;
            }
            else
            {
                _users.Add(saved);
            }

            // Redraws the list and reselects the saved user. If the callback threw, control never
            // reaches here, so both the list and the form keep their state.
            FillUserList(saved.UserId);
        });
    }

    /// <summary>
    /// Asks for confirmation using the user's display name, then deletes through the callback,
    /// passing the shown Revision as the expected revision.
    /// </summary>
    private void DeleteSelectedUser()
    {
        var selected = SelectedUser;
        if (selected is null)
        {
            return;
        }

        var question = string.Format(CultureInfo.CurrentCulture, Localizer.Get("Msg_MultiUserManagementConfirmDeleteFormat"), selected.DisplayName);
        // Any answer other than Yes, including closing the message box, cancels the delete.
        if (MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        TryRun(() =>
        {
            _deleteUser(new MultiUserManagementDeleteUserRequest(selected.UserId, selected.Revision));
            // Runs only after the callback returns without throwing. The selected record is the
            // same instance held in _users, so Remove finds it.
            _users.Remove(selected);
            // With no user to reselect, the list redraws with nothing selected and the form is
            // ready for a new user.
            FillUserList(null);
        });
    }

    /// <summary>
    /// Only InvalidOperationException and ArgumentException are caught and shown as a warning; any
    /// other exception propagates out of the button handler.
    /// </summary>
    private void TryRun(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // The repository's rules (last administrator, roles, revisions) report through these.
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// A user as the dialog shows it; Revision is sent back as the expected revision on update
    /// and delete.
    /// </summary>
    public sealed record MultiUserManagementUserItem(
        int UserId,
        string IdentityProvider,
        string IdentityKey,
        string DisplayName,
        bool IsActive,
        IReadOnlyList<string> RoleNames,
        int Revision);

    /// <summary>
    /// RoleName is the key matched against users' RoleNames and sent in requests; DisplayName is
    /// only shown.
    /// </summary>
    public sealed record MultiUserManagementRoleItem(string RoleName, string DisplayName);

    /// <summary>
    /// Carries no revision because the user does not exist yet; the returned item supplies the
    /// first one.
    /// </summary>
    public sealed record MultiUserManagementCreateUserRequest(
        string IdentityProvider,
        string IdentityKey,
        string DisplayName,
        bool IsActive,
        IReadOnlyList<string> RoleNames);

    /// <summary>
    /// ExpectedRevision is copied from the shown user's Revision.
    /// </summary>
    public sealed record MultiUserManagementUpdateUserRequest(
        int UserId,
        string DisplayName,
        bool IsActive,
        IReadOnlyList<string> RoleNames,
        int ExpectedRevision);

    /// <summary>
    /// ExpectedRevision comes from the user's Revision as shown in the list.
    /// </summary>
    public sealed record MultiUserManagementDeleteUserRequest(int UserId, int ExpectedRevision);
}
