/*
 * Builds the main window the way the start's host builds it, with a trial licence listing every
 * module, and checks its tabs, menus, open-dialog filter and the read-then-apply path for opened
 * résumé files. OnUiThread runs each check on an STA thread against a shown window, and disposes
 * the window and host afterwards. Non-public window members are reached by name through Call, so a
 * renamed, missing or overloaded member makes the test throw.
 */
using System.Reflection;
using System.Windows.Forms;
using LanneVio.Abstractions;
using LanneVio.Licensing;
using LanneVio.Modules.Customizer;
using LanneVio.MyApplication;
using LanneVio.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using static LanneVio.Importer.Import;

namespace LanneVio.Tests;

/// <summary>
/// The main window as the start's host builds it, for a trial licence made in the test.
/// </summary>
[Collection(UserDataCollection.Name)]
public partial class MainFormTests
{
    [Fact]
    public void The_main_window_shows_its_tabs_and_menus()
    {
        using var sandbox = new UserDataSandbox();

        OnUiThread(form =>
        {
            // Order matters: the customize tab must come before the validation tab.
            Assert.Equal(
                new[] { Localizer.Get("Tab_CustomizeResume"), Localizer.Get("Tab_Validation") },
                Tabs(form).TabPages.Cast<TabPage>().Select(page => page.Text));
            // Only items with Available set are compared, so hidden menus are left out.
            var menus = form.MainMenuStrip!.Items.Cast<ToolStripItem>().Where(item => item.Available).Select(item => item.Text).ToList();
            Assert.Contains(Localizer.Get("Menu_Customizer"), menus);
            Assert.Contains(Localizer.Get("Menu_View"), menus);
            Assert.Contains(Localizer.Get("Menu_Help"), menus);
        });
    }

    [Fact]
    public void The_open_dialog_lists_each_import_format_in_the_order_the_importer_reads_the_filter_index()
    {
        using var sandbox = new UserDataSandbox();

        OnUiThread(form =>
        {
            // A filter string alternates description and pattern, split by '|'; keeping the odd
            // positions keeps the patterns, e.g. "A|*.json|B|*.xml" gives *.json and *.xml. Their
            // order is the order in which filter indexes 1 to 5 map to formats.
            var parts = ((string)Call(form, "BuildFilterStringOpenFile")).Split('|');
            Assert.Equal(
                new[] { "*.json", "*.xml", "*.pdf", "*.docx", "*.zip" },
                parts.Where((_, index) => index % 2 == 1));
        });
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void An_opened_json_resume_fills_the_left_tree_or_goes_to_the_validation_tab(bool valid)
    {
        using var sandbox = new UserDataSandbox();
        var path = Path.Combine(sandbox.Root, "resume.json");
        // The invalid case is well-formed JSON whose email is a number, so reading succeeds and
        // applying must be refused, which sends the window to the validation tab.
        File.WriteAllText(path, valid
            ? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sampledata", "sampleresume_en.json"))
            : "{\"basics\":{\"name\":\"Ada\",\"email\":42}}");

        OnUiThread(form =>
        {
            // The window's open path after the file dialog: read through the import handler, then apply.
            var previous = SynchronizationContext.Current;
            // Cleared around the blocking wait so that the task does not need this thread to
            // resume, then restored straight after.
            SynchronizationContext.SetSynchronizationContext(null);
            var json = ((Task<string>)Call(form, "TryReadResumeAsync", path, ImportFormat.JsonResume, CancellationToken.None)).GetAwaiter().GetResult();
            SynchronizationContext.SetSynchronizationContext(previous);

            // False for the invalid file, in which case the left tree must stay empty.
            var applied = (bool)Call(form, "TryApplyResumeJsonToCustomize", json, path);

            var panel = Tabs(form).TabPages.Cast<TabPage>().SelectMany(page => page.Controls.OfType<CustomizePanel>()).Single();
            Assert.Equal(valid, applied);
            Assert.Equal(valid, panel.LeftTree.Nodes.Count > 0);
            // The selected tab shows where the window sent the user: the customize tab on success,
            // the validation tab on failure.
            Assert.Equal(
                valid ? Localizer.Get("Tab_CustomizeResume") : Localizer.Get("Tab_Validation"),
                Tabs(form).SelectedTab.Text);
        });
    }

    [Fact]
    public void An_xml_file_that_is_no_europass_cv_shows_the_unknown_format_message_and_leaves_the_tree_empty()
    {
        using var sandbox = new UserDataSandbox();
        var path = Path.Combine(sandbox.Root, "notes.xml");
        File.WriteAllText(path, "<notes><note>hello</note></notes>");

        OnUiThread(form =>
        {
            var messages = new List<string>();
            // Message boxes are closed as they appear and their texts are collected, so the
            // unknown-format message can be compared.
            using var closer = WindowTestSupport.DismissMessageBoxes(messages);
            // Here the read keeps a context and the loop below calls RunPending until the task
            // completes, so work queued to this context, such as the message box, runs on this
            // thread while the test waits.
            var context = new PumpedContext();
            SynchronizationContext.SetSynchronizationContext(context);
            var read = (Task<string>)Call(form, "TryReadResumeAsync", path, ImportFormat.EuropassCv, CancellationToken.None);
            while (!read.IsCompleted)
                context.RunPending();

            // An XML file of the wrong kind yields a null result rather than an exception.
            Assert.Null(read.Result);
            Assert.Equal([Localizer.Get("Msg_UnknownFormat")], messages);
            Assert.Empty(Tabs(form).TabPages.Cast<TabPage>().SelectMany(page => page.Controls.OfType<CustomizePanel>()).Single().LeftTree.Nodes);
        });
    }

    private static TabControl Tabs(Form form) => form.Controls.OfType<TabControl>().Single();

    /// <summary>
    /// Finds non-public instance methods only; a missing or overloaded name throws, and a void
    /// method's null result is passed on unchecked.
    /// </summary>
    private static object Call(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args)!;

    /// <summary>Builds the start's host, gives it a trial licence and runs the check on the main window.</summary>
    private static void OnUiThread(Action<MainForm> check)
    {
        WindowTestSupport.RunOnStaThread(() =>
        {
            var config = new AppConfig(new AppSettings { Outputfile = "resume_tailored.json", Language = "en" });
            // A trial licence valid for fourteen days from today that lists every module name, so
            // no module-gated part of the window is switched off.
            using var host = WindowTestSupport.BuildHost(config, new LicenseContext(
                LicenseType.Trial, "test-trial", "Test", DateOnly.FromDateTime(DateTime.Today.AddDays(14)), Enum.GetNames(typeof(EnumAppModules))));
            // The window comes from the host's service provider, so it gets the same dependencies
            // as at start; Show creates its controls before the check runs.
            using var form = host.Services.GetRequiredService<MainForm>();
            form.Show();
            check(form);
        });
    }
}
