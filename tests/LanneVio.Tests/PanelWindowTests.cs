/*
 * Drives the real main window through its menus with AI switched on and a licence built in the
 * test. OnUiThread builds the host and shows the form, then runs each check inside the delegate
 * passed to RunOnStaThread. When a fake assistant is given, WithPanel makes the window get a
 * manipulator panel built on that assistant. The first test fills the cognitive panel and runs a
 * match, pumping posted continuations until the score label stops showing its running text, then
 * sends one hit to the customizer's tailored tree. The second test runs the manipulator from its
 * Ctrl+Enter item and looks for the outcome text in the status strip.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using LanneVio.Abstractions;
using LanneVio.Licensing;
using LanneVio.Modules.AiCvManipulator;
using LanneVio.Modules.Cognitive;
using LanneVio.Modules.Customizer;
using LanneVio.Modules.Matcher.Core;
using LanneVio.MyApplication;
using LanneVio.Shared;
using LanneVio.SharedResources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace LanneVio.Tests;

/// <summary>
/// The cognitive assistant and AI CV manipulator tabs as the main window sets them up, with AI on
/// and a licence made in the test.
/// </summary>
[Collection(UserDataCollection.Name)]
public class PanelWindowTests
{
    /// <summary>
    /// Gives the match one responsibility bullet and one requirement bullet to score the sample
    /// résumé against.
    /// </summary>
    private const string JobDescription =
        "Responsibilities\n- Build automated tests and deployments for the release pipeline\n" +
        "Requirements\n- Experience with C# and SQL\n";

    /// <summary>
    /// Records every call and returns the fixed result through Task.FromResult, so the panel's
    /// await completes at once without a real request. The tuple's Instruction slot holds the
    /// jdText argument and Source holds the résumé JSON.
    /// </summary>
    private sealed class FakeAssistant(AiRewriteResult result) : IAiRewriteAssistant
    {
        public List<(string Instruction, string Source, string Tone)> Calls { get; } = new();

        public Task<AiRewriteResult> GenerateRewriteInsightAsync(string jdText, string resumeJson, string tone, CancellationToken cancellationToken = default)
        {
            Calls.Add((jdText, resumeJson, tone));
            return Task.FromResult(result);
        }
    }

    /// <summary>The host's services, with the manipulator panel built on the test's assistant.</summary>
    private sealed class WithPanel(IServiceProvider inner, AiAssistedCvManipulatorPanel panel) : IServiceProvider
    {
        /// <summary>
        /// Returns this wrapper for IServiceProvider, so code that resolves the provider through it
        /// still sees the replacement panel. Every other type goes to the host's provider.
        /// </summary>
        public object? GetService(Type serviceType) =>
            serviceType == typeof(AiAssistedCvManipulatorPanel) ? panel
            : serviceType == typeof(IServiceProvider) ? this
            : inner.GetService(serviceType);
    }

    [Fact]
    public void A_match_from_the_Match_menu_lists_the_hits_and_adds_a_hit_s_cv_item_to_the_tailored_cv()
    {
        using var sandbox = new UserDataSandbox();

        // A trial licence with no assistant, so the form comes straight from the host's container.
        OnUiThread(LicenseType.Trial, null, form =>
        {
            var tabs = Tabs(form);
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(page => page.Text == Localizer.Get("Tab_CognitiveAssistant"));
            var panel = tabs.SelectedTab.Controls.OfType<CognitivePanel>().Single();
            // The sample résumé is read from the sampledata folder beside the test binaries.
            panel.SetResumeJson(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sampledata", "sampleresume_en.json")));
            panel.SetJobDescription(JobDescription);
            // The settings dialog sets the tabs up again; the window keeps one Match menu.
            Call(form, "ApplyLicenseToModuleTabs");

            // Assert.Single fails if applying the licence again added a second Match menu.
            var match = Assert.Single(form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>(), item => item.Text == Resource1.Menu_Match);
            // The context is installed before the click, so awaits inside the match capture it and
            // their continuations are posted there. The loop below hands them to RunPending on
            // this thread.
            var context = new PumpedContext();
            SynchronizationContext.SetSynchronizationContext(context);
            match.DropDownItems[0].PerformClick();
            var scores = Descendants(panel).OfType<Label>().Single();
            var clock = Stopwatch.StartNew();
            // The wait is capped at 20 seconds. After that the test carries on, and the later
            // assertions fail on the unfinished grid.
            while (scores.Text == Resource1.MatchPanel_Running && clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                context.RunPending();
                Thread.Sleep(10);
            }

            var grid = Descendants(panel).OfType<DataGridView>().Single();
            // Each row's Tag is a tuple of two strings and a CvHit. This picks the hit for the
            // second highlight of the first work entry.
            var row = grid.Rows.Cast<DataGridViewRow>().First(r => r.Tag is (string _, string _, CvHit { Path: "work[0].highlights[1]" }));
            var hit = (((string, string, CvHit))row.Tag).Item3;
            grid.CurrentCell = row.Cells[0];
            grid.ContextMenuStrip!.Items[0].PerformClick();

            var customize = tabs.TabPages.Cast<TabPage>().SelectMany(page => page.Controls.OfType<CustomizePanel>()).Single();
            // The tailored tree must hold only a work member, and its first item must deep-equal
            // the hit's ParentJson. So the whole parent item is copied, not just the highlight.
            var tailored = JsonNode.Parse(TreeViewHelper.ConvertTreeViewToJson(customize.RightTree))!.AsObject();
            Assert.Equal(new[] { "work" }, tailored.Select(member => member.Key));
            Assert.True(JsonNode.DeepEquals(JsonNode.Parse(hit.ParentJson), tailored["work"]![0]));
        });
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void The_cv_manipulator_tab_of_a_paid_licence_executes_from_its_menu_and_reports_in_the_status_bar(bool success)
    {
        using var sandbox = new UserDataSandbox();
        // The failure case carries the error text http-500, which the status bar must show inside
        // the failure format.
        var assistant = new FakeAssistant(success ? new AiRewriteResult(true, "Profile: senior developer.") : new AiRewriteResult(false, errorMessage: "http-500"));

        // A full licence plus an assistant, so the form is created through ActivatorUtilities over
        // WithPanel.
        OnUiThread(LicenseType.Full, assistant, form =>
        {
            var tabs = Tabs(form);
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(page => page.Text == Localizer.Get("Tab_AiCvManipulator"));
            var panel = tabs.SelectedTab.Controls.OfType<AiAssistedCvManipulatorPanel>().Single();
            panel.SourceText = "{\"basics\":{\"name\":\"Ada\"}}";

            var menu = Assert.Single(form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>(), item => item.Text == Localizer.Get("Menu_AiCvManipulator"));
            // The AI manipulator menu must be shown for a paid licence with AI on.
            Assert.True(menu.Available);
            // The item is found by its Ctrl+Enter shortcut rather than by its text or position.
            menu.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.ShortcutKeys == (Keys.Control | Keys.Enter)).PerformClick();

            // Exactly one call, with the panel's source text as the résumé argument and the
            // manipulator's tone.
            Assert.Equal((panel.SourceText, AiPromptTones.AiAssistedCvManipulator), (Assert.Single(assistant.Calls).Source, assistant.Calls[0].Tone));
            // Collects the text of every item in every status strip on the form.
            var status = form.Controls.OfType<StatusStrip>().SelectMany(strip => strip.Items.Cast<ToolStripItem>()).Select(item => item.Text);
            Assert.Contains(success
                ? Resource1.AiShared_GeneratedContentNotice
                : string.Format(Resource1.AiCvManipulator_Error_FailedFormat, "http-500"), status);
        });
    }

    private static TabControl Tabs(Form form) => form.Controls.OfType<TabControl>().Single();

    /// <summary>
    /// Depth-first, pre-order: each child comes before its own descendants, reached by recursion.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control control)
        => control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    /// <summary>
    /// Invokes a non-public instance method by name. If no method of that name exists, the
    /// null-forgiving call throws NullReferenceException.
    /// </summary>
    private static object? Call(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);

    /// <summary>
    /// Builds the start's host with AI on, gives it a licence of the given type with every module,
    /// and runs the check on the main window; with an assistant, the manipulator panel runs on it.
    /// </summary>
    private static void OnUiThread(LicenseType licenseType, IAiRewriteAssistant? assistant, Action<MainForm> check)
    {
        WindowTestSupport.RunOnStaThread(() =>
        {
            var config = new AppConfig(new AppSettings { Outputfile = "resume_tailored.json", Language = "en", AiEnabled = true });
            // The licence runs for 14 days from today and includes every EnumAppModules name.
            using var host = WindowTestSupport.BuildHost(config, new LicenseContext(
                licenseType, "test-licence", "Test", DateOnly.FromDateTime(DateTime.Today.AddDays(14)), Enum.GetNames(typeof(EnumAppModules))));
            IServiceProvider services = assistant is null
                ? host.Services
                : new WithPanel(host.Services, new AiAssistedCvManipulatorPanel(assistant));
            // ActivatorUtilities fills MainForm's constructor from the wrapper, so any
            // IServiceProvider parameter it takes receives WithPanel. The form and host are
            // disposed when the delegate returns.
            using var form = assistant is null
                ? services.GetRequiredService<MainForm>()
                : ActivatorUtilities.CreateInstance<MainForm>(services);
            // The form is shown before the check so its controls exist when menus are clicked.
            form.Show();
            check(form);
        });
    }
}
