/*
 * Runs the main window under a multi-user licence over a SQLite database inside the sandbox, after
 * the start's database initialization and multi-user sign-in step, and checks saving and opening
 * database CVs, user administration and permission checks. OnMultiUserWindow repeats the start's
 * set-up order, asserts which role the signed-in user got and the state of the database CV menus,
 * then hands the window, the database profile and the user record to the check. Outcomes are read
 * back through the repositories, and audit events are counted with Count against the AuditLogs
 * table. Modal dialogs are answered from WinForms timers that tick inside the dialog's message
 * loop while the menu handler is blocked in it.
 */
using System.Reflection;
using System.Windows.Forms;
using LanneVio.Abstractions;
using LanneVio.Licensing;
using LanneVio.Modules.Customizer;
using LanneVio.Modules.Validator;
using LanneVio.MyApplication;
using LanneVio.Persistence;
using LanneVio.Shared;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace LanneVio.Tests;

/// <summary>
/// The main window's multi-user members behind a multi-user licence made in the test, after the
/// start's multi-user step over a temp SQLite database.
/// </summary>
[Collection(UserDataCollection.Name)]
public class MultiUserTests
{
    /// <summary>
    /// With stale set, another session updates the document after the window has loaded it, so the
    /// window's save carries an old revision.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Saving_a_database_cv_from_the_window_stores_it_or_with_a_stale_revision_shows_the_conflict_and_keeps_both_copies(bool stale)
    {
        using var sandbox = new UserDataSandbox();
        var resumeJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sampledata", "sampleresume_en.json"));

        OnMultiUserWindow(sandbox, (form, profile, user) =>
        {
            var documents = new LocalResumeDocumentRepository(profile);
            // A new document starts at revision 1, which is why a single save is expected to store
            // revision 2.
            var document = documents.CreateDocument(user.Id, user.Id, "CV", resumeJson, "Draft");
            // Loading records the document's id and revision in the window, and the save handler
            // later sends that revision.
            Call(form, "LoadResumeDocumentIntoCustomize", document, user);
            if (stale)
            {
                // Another session saves first.
                documents.UpdateDocument(document.Id, user.Id, document.Revision, "{\"other\":true}", null);
            }

            // Any message box the save shows is dismissed so that the handler returns.
            using (WindowTestSupport.DismissMessageBoxes())
                Call(form, "MultiUserSaveResumeToolStripMenuItem_Click", null!, EventArgs.Empty);

            // Single: a conflicting save must not add a second document; the stored row and the
            // window's tree keep the two copies.
            var stored = documents.ListDocumentsForOwner(user.Id).Single();
            var panel = form.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().SelectMany(page => page.Controls.OfType<CustomizePanel>()).Single();
            Assert.True(panel.LeftTree.Nodes.Count > 0);
            // The window flags that its CV must be reloaded only after a conflict.
            Assert.Equal(stale, (bool)Field(form, "_activeResumeRequiresReload"));
            if (stale)
            {
                // After a conflict the other session's content stays in the database, and the
                // status label shows the localized conflict message.
                Assert.Equal("{\"other\":true}", stored.JsonContent);
                Assert.Equal(Localizer.Get("Msg_MultiUserResumeConcurrencyConflict"), ((ToolStripStatusLabel)Field(form, "GeneralStatusLabel")).Text);
            }
            else
            {
                // A save from revision 1 stores revision 2 with the window's CV content.
                Assert.Equal(2, stored.Revision);
                Assert.Contains("\"basics\"", stored.JsonContent);
            }
        });
    }

    [Fact]
    public void A_cv_created_in_the_database_from_the_window_opens_again_with_its_saved_content()
    {
        using var sandbox = new UserDataSandbox();
        var resumeJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sampledata", "sampleresume_en.json"));

        OnMultiUserWindow(sandbox, (form, profile, user) =>
        {
            // Each dialog (whose CV, its name, which CV) is confirmed with its preselected value.
            using (AcceptDialogs())
                Call(form, "MultiUserCreateResumeToolStripMenuItem_Click", null!, EventArgs.Empty);
            // The created document's content is replaced here, so the later open shows that it
            // reads the database rather than keeping what the create step left in the window.
            var documents = new LocalResumeDocumentRepository(profile);
            var created = documents.ListDocumentsForOwner(user.Id).Single();
            // This update raises the revision to 2, which the window must report after opening.
            documents.UpdateDocument(created.Id, user.Id, created.Revision, resumeJson, null);
            using (AcceptDialogs())
                Call(form, "MultiUserOpenResumeToolStripMenuItem_Click", null!, EventArgs.Empty);

            var panel = form.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().SelectMany(page => page.Controls.OfType<CustomizePanel>()).Single();
            // The default name is the localized name format filled with the user's display name.
            Assert.Equal(string.Format(Localizer.Get("Default_MultiUserResumeNameFormat"), user.DisplayName), created.DisplayName);
            Assert.True(panel.LeftTree.Nodes.Count > 0);
            Assert.Equal((created.Id, 2), ((long)Field(form, "_activeResumeDocumentId"), (int)Field(form, "_activeResumeRevision")));
            // Exactly one create event and one open event are expected in the audit log.
            Assert.Equal((1L, 1L), (Count(profile, "resume_document_created"), Count(profile, "resume_document_opened")));
        });
    }

    [Fact]
    public void User_administration_creates_updates_and_deletes_through_the_repository_and_maps_a_stale_update_to_the_conflict()
    {
        using var sandbox = new UserDataSandbox();

        OnMultiUserWindow(sandbox, (form, profile, admin) =>
        {
            Exception? staleUpdate = null;
            object? updated = null;
            Type? dialogType = null;
            // UserAdministrationToolStripMenuItem_Click stays in ShowDialog until the dialog
            // closes, so its callbacks are driven from this timer; ticks that come before the
            // dialog appears return and try again.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MultiUserManagementDialog");
                if (dialog is null)
                {
                    return;
                }

                timer.Stop();
                dialogType = dialog.GetType();
                // The dialog's _createUser, _updateUser and _deleteUser fields hold delegates;
                // they are called with request objects built from the dialog's nested request
                // types.
                var created = Invoke(dialog, "_createUser", New(dialogType, "MultiUserManagementCreateUserRequest", "Windows", @"VM\bjorn", "bjorn", true, new List<string> { "StandardUser" }));
                var userId = (int)Prop(created, "UserId");
                // The first update passes the revision returned by the create and succeeds,
                // returning a record with a new revision.
                updated = Invoke(dialog, "_updateUser", New(dialogType, "MultiUserManagementUpdateUserRequest", userId, "Bjørn", true, new List<string> { "CvManager" }, (int)Prop(created, "Revision")));
                try
                {
                    // The second update reuses the same, now old, revision and must fail;
                    // DynamicInvoke wraps what the callback throws in TargetInvocationException,
                    // which is unwrapped for the assert.
                    Invoke(dialog, "_updateUser", New(dialogType, "MultiUserManagementUpdateUserRequest", userId, "Bjorn", true, new List<string> { "CvManager" }, (int)Prop(created, "Revision")));
                }
                catch (TargetInvocationException ex)
                {
                    staleUpdate = ex.InnerException;
                }

                // The delete must pass the revision from the successful update.
                Invoke(dialog, "_deleteUser", New(dialogType, "MultiUserManagementDeleteUserRequest", userId, (int)Prop(updated, "Revision")));
                // Closing the dialog ends ShowDialog, so the menu handler returns and the asserts
                // run.
                dialog.Close();
            };
            timer.Start();

            Call(form, "UserAdministrationToolStripMenuItem_Click", null!, EventArgs.Empty);

            Assert.NotNull(dialogType);
            Assert.Equal("MultiUserManagementConflictException", staleUpdate?.GetType().Name);
            // The record from the successful update carries its display name and its single role.
            Assert.Equal("Bjørn:CvManager", Prop(updated!, "DisplayName") + ":" + string.Join(",", (IReadOnlyList<string>)Prop(updated!, "RoleNames")));
            // After the delete only the user signed in at start remains, inactive users included.
            Assert.Equal([admin.Id], new LocalAccessRepository(profile).ListUsers(activeOnly: false).Select(u => u.Id));
            // One open, one successful update and one conflict in the audit log; create and delete
            // events are not counted here.
            Assert.Equal((1L, 1L, 1L), (Count(profile, "multiuser_management_opened"), Count(profile, "multiuser_user_access_updated"), Count(profile, "multiuser_user_access_update_conflict")));
        });
    }

    /// <summary>
    /// With an administrator already present, the signed-in user gets the StandardUser role, as
    /// OnMultiUserWindow asserts.
    /// </summary>
    [Fact]
    public void A_standard_user_is_refused_user_administration()
    {
        using var sandbox = new UserDataSandbox();

        OnMultiUserWindow(sandbox, (form, profile, user) =>
        {
            var opened = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                // Every modal form is recorded and closed, so whatever the handler shows in place
                // of the management dialog cannot block it.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                {
                    opened.Add(dialog.GetType().Name);
                    dialog.Close();
                }
            };
            timer.Start();
            Call(form, "UserAdministrationToolStripMenuItem_Click", null!, EventArgs.Empty);
            timer.Stop();

            Assert.DoesNotContain("MultiUserManagementDialog", opened);
            // Something must still have been shown, and it must not be the management dialog.
            Assert.NotEmpty(opened);
            // The refusal writes no management-opened audit event.
            Assert.Equal(0L, Count(profile, "multiuser_management_opened"));
        }, administratorExists: true);
    }

    [Fact]
    public void Switching_to_validation_writes_no_valid_pending_master_text_for_a_user_without_save_permission()
    {
        using var sandbox = new UserDataSandbox();

        OnMultiUserWindow(sandbox, (form, profile, user) =>
        {
            var path = Path.Combine(sandbox.Root, "master.json");
            // The master file holds "{}", so any write to it would change its content.
            File.WriteAllText(path, "{}");
            // The validation tab is created before it is selected below.
            Call(form, "EnsureValidationTab");
            // A pending master path and the valid sample JSON are planted directly in the window's
            // fields, as if an edit were waiting to be written.
            foreach (var (name, value) in new[] { ("_pendingLeftPath", path), ("_pendingLeftJson", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sampledata", "sampleresume_en.json"))) })
                form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, value);
            // Points the validator at master data, so switching to the tab would handle the
            // pending master text.
            ValidatorPanel.SetTarget(ValidatorTarget.MasterData);

            var tabs = form.Controls.OfType<TabControl>().Single();
            // Selecting the tab runs the window's switch handling, which is where pending master
            // text could be written.
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(page => page.Name == "tabPageValidation");

            // Unchanged, since this standard user has no save permission.
            Assert.Equal("{}", File.ReadAllText(path));
        }, administratorExists: true);
    }

    /// <summary>
    /// Reads a delegate field of the dialog and calls it with one request; exceptions arrive
    /// wrapped in TargetInvocationException.
    /// </summary>
    private static object Invoke(Form dialog, string callback, object request) =>
        ((Delegate)dialog.GetType().GetField(callback, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog)!).DynamicInvoke(request)!;

    /// <summary>
    /// Finds the nested type by its public name only; the arguments must match one of its
    /// constructors.
    /// </summary>
    private static object New(Type dialogType, string nestedType, params object[] args) =>
        Activator.CreateInstance(dialogType.GetNestedType(nestedType)!, args)!;

    private static object Prop(object target, string name) => target.GetType().GetProperty(name)!.GetValue(target)!;

    private static object Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    private static object Call(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args)!;

    /// <summary>
    /// Opens a new connection for each count, so it reads what the window has committed; the event
    /// type is bound as a parameter rather than pasted into the SQL.
    /// </summary>
    private static long Count(DatabaseProfileSettings profile, string eventType)
    {
        using var connection = new SqliteConnection(SqliteDatabasePathResolver.CreateConnectionString(profile));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM AuditLogs WHERE EventType = $eventType;";
        command.Parameters.AddWithValue("$eventType", eventType);
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>Confirms each dialog the code under test shows with OK, while the returned scope lives.</summary>
    private static IDisposable AcceptDialogs()
    {
        // Setting DialogResult on a modal form closes it, so each dialog shown while the timer
        // runs is accepted with whatever it has preselected.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                form.DialogResult = DialogResult.OK;
        };
        timer.Start();
        // The timer is the returned scope: disposing it stops the ticks.
        return timer;
    }

    /// <summary>
    /// Sets up the database as the start does, builds the start's host with a multi-user licence,
    /// runs the start's multi-user step and shows the main window; the check gets the window, the
    /// database profile and the signed-in user.
    /// </summary>
    private static void OnMultiUserWindow(UserDataSandbox sandbox, Action<MainForm, DatabaseProfileSettings, UserRecord> check, bool administratorExists = false)
    {
        WindowTestSupport.RunOnStaThread(() =>
        {
            var config = new AppConfig(new AppSettings { Outputfile = "resume_tailored.json", Language = "en" })
            {
                // The database file lives in the sandbox root, so each test starts from its own
                // SQLite file.
                Database = new DatabaseSettings { Enabled = true, Provider = "Sqlite", DatabasePath = Path.Combine(sandbox.Root, "lannevio.db") }
            };
            // A multi-user licence valid for fourteen days that lists every module name.
            var license = new LicenseContext(LicenseType.MultiUser, "test-multi-user", "Test", DateOnly.FromDateTime(DateTime.Today.AddDays(14)), Enum.GetNames(typeof(EnumAppModules)));
            using var host = WindowTestSupport.BuildHost(config, license);
            // The start's static EnsureDatabaseInitialized is called by reflection before any user
            // exists.
            WindowTestSupport.Program.GetMethod("EnsureDatabaseInitialized", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [config, host.Services.GetRequiredService<IAppLogger>()]);
            if (administratorExists)
            {
                // A pre-existing Administrator means the start's step signs in the current account
                // with a lower role, as the role assert below shows.
                new LocalAccessRepository(config.Database.ResolveEffectiveProfile()).CreateUser("Windows", @"VM\anna", "anna", roleNames: ["Administrator"]);
            }

            // The third slot receives the method's out message; reflection writes it back into
            // this array, and the assert shows it when the step fails.
            object?[] args = [license, host.Services, null];
            Assert.True((bool)WindowTestSupport.Program.GetMethod("TryInitializeMultiUserAccess", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!, (string?)args[2]);

            // The user found or created at start is the signed-in one: the first as Administrator.
            var context = host.Services.GetRequiredService<CurrentUserContextHolder>().Context!;
            Assert.Equal([administratorExists ? "StandardUser" : "Administrator"], context.RoleNames);
            var profile = config.Database.ResolveEffectiveProfile();
            // The window is built only after the sign-in step, so it starts with the signed-in
            // user's context.
            using var form = host.Services.GetRequiredService<MainForm>();
            form.Show();
            // The window's database CV menus are open to an Administrator only.
            Assert.All(
                ["_multiUserCreateResumeToolStripMenuItem", "_multiUserOpenResumeToolStripMenuItem"],
                name => Assert.Equal(!administratorExists, ((ToolStripItem)Field(form, name)).Enabled));
            // The user record is read back from the database by the context's user id.
            check(form, profile, new LocalAccessRepository(profile).FindUserById(context.UserId)!);
        });
    }
}
