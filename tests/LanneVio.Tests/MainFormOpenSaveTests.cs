/*
 * Drives the main window's save, open and remove paths by calling its non-public members through
 * reflection, in the order its menu handlers call them, with the file dialogs left out. Each test
 * builds a fresh window through OnUiThread inside a user-data sandbox. OpenSampleAndTailorItsWork
 * fills the left tree from the sample JSON and copies its work node into the tailored tree, and
 * the save and remove tests then act on that tree. Async window members are awaited through
 * OffContext, so the blocking wait does not need the UI thread to resume the task. Modal dialogs
 * are answered by WinForms timers, which tick inside the dialog's own message loop.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LanneVio.Abstractions;
using LanneVio.Modules.Customizer;
using Xunit;

namespace LanneVio.Tests;

/// <summary>
/// Customizer ▸ Tailored ▸ Save, Masterdata ▸ Open of a Word CV and the tailored tree's Remove, through the window's members
/// in the order its menu handlers call them; the file dialogs are left out.
/// </summary>
public partial class MainFormTests
{
    /// <summary>
    /// Each row pairs a save-dialog filter index with the format id that TryGetSelectedFormat must
    /// resolve it to, and a dotted path at which the exported text must hold the employer name; a
    /// numeric segment indexes an array.
    /// </summary>
    [Theory]
    [InlineData(1, "jsonresume", "work.0.name")]
    [InlineData(2, "teamtailor", "data.attributes.experiences.0.company")]
    public void Saving_the_tailored_tree_exports_it_in_the_format_chosen_in_the_save_dialog(int filterIndex, string formatId, string employerPath)
    {
        // Declared outside OnUiThread, so it outlives the window and host that are disposed inside
        // it.
        using var sandbox = new UserDataSandbox();

        OnUiThread(form =>
        {
            var panel = OpenSampleAndTailorItsWork(form);

            // The index is the dialog's filter index, mapped against the export format list; the
            // format id and the licence of the returned module are checked below.
            var format = (ModuleFormatInfo)Call(form, "TryGetSelectedFormat", "export", filterIndex);
            // Member is called with a null target, so ConvertTreeViewChildrenForFile must be
            // static; it turns the tailored tree's children into the JSON text that the export
            // receives.
            var baseJson = (string)Member(typeof(MainForm), null, "ConvertTreeViewChildrenForFile", panel.RightTree)!;
            // Awaited with the UI context cleared: blocking on a task that tries to resume on this
            // same blocked thread would hang.
            var content = OffContext(() => (Task<string?>)Call(form, "TryExportWithPluginAsync", baseJson, format, CancellationToken.None));

            Assert.Equal(formatId, format.Format.Id);
            // The trial licence from OnUiThread lists every module name, so the module of each
            // chosen format is expected to pass IsModuleLicensed.
            Assert.True((bool)Call(form, "IsModuleLicensed", format.Module));
            // Walks the parsed export one segment at a time:
            // "data.attributes.experiences.0.company" goes into data, then attributes, then
            // experiences, then element 0 of that array, then company. A missing segment before
            // the last throws on the null-forgiving access; a missing last one gives null and
            // fails the assert.
            var employer = employerPath.Split('.').Aggregate(JsonNode.Parse(content!), (node, key) => int.TryParse(key, out var i) ? node![i] : node![key]);
            Assert.Equal("Northwind Logistics", (string?)employer);
        });
    }

    [Fact]
    public void A_word_cv_opened_from_the_window_is_reviewed_then_fills_the_left_tree()
    {
        using var sandbox = new UserDataSandbox();
        var path = Path.Combine(sandbox.Root, "cv.docx");
        // Disposing the document at the end of this block writes the package to disk, which must
        // happen before the import reads the path.
        using (var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            // Each string becomes its own paragraph: a name line, a section heading, then company,
            // role and a date range, which the importer must turn into one work entry of the form
            // company (role).
            document.AddMainDocumentPart().Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new Body(
                new[] { "Kari Nordmann", "Work experience", "Acme AS", "Developer", "03/2019 - present" }
                    .Select(line => new Paragraph(new Run(new Text(line))))));
        }

        OnUiThread(form =>
        {
            // Filter index 4 is the fourth open-dialog entry, which BuildFilterStringOpenFile
            // lists as *.docx.
            var format = (ModuleFormatInfo)Call(form, "TryGetSelectedFormat", "import", 4);
            // ToImportFormat is a static member of a type that is not public, reached through the
            // window's assembly; it turns the format id and path into the value GetImportHandler
            // takes.
            var importFormat = Member(typeof(MainForm).Assembly.GetType("LanneVio.ResumeFormatHandlers")!, null, "ToImportFormat", format.Format.Id, path)!;
            // The handler registry is read from the window itself, so the import uses the handlers
            // its host registered.
            var handlers = typeof(MainForm).GetField("_resumeFormatHandlers", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
            var handler = (IResumeImportHandler)Member(handlers.GetType(), handlers, "GetImportHandler", importFormat)!;
            // Awaited off the UI context, as with the export; the result carries both the JSON and
            // the diagnostics that the review dialog receives.
            var imported = OffContext(() => ResumeFileWorkflow.ImportAsync(handler, path, CancellationToken.None))!;

            // The review dialog is created by reflection from the imported JSON, its diagnostics
            // and a null third argument.
            using var review = (Form)Activator.CreateInstance(typeof(MainForm).Assembly.GetType("LanneVio.ImportedResumeReviewDialog")!,
                BindingFlags.Public | BindingFlags.Instance, null, [imported.Json, imported.Diagnostics, null], null)!;
            // ShowDialog below blocks this thread, so the OK button is clicked from a timer tick
            // that runs in the dialog's message loop; the timer is stopped first so the click
            // happens only once.
            using var accept = new System.Windows.Forms.Timer { Interval = 100 };
            accept.Tick += (_, _) => { accept.Stop(); review.AcceptButton!.PerformClick(); };
            accept.Start();

            // RequiresReview must hold for this handler's format, which is why the review dialog
            // sits between the import and the apply.
            Assert.True((bool)Member(typeof(MainForm).Assembly.GetType("LanneVio.ImportedResumeReviewPolicy")!, null, "RequiresReview", handler.FormatId)!);
            Assert.Equal(DialogResult.OK, review.ShowDialog(form));
            // The JSON is taken from the dialog's ResumeJson getter rather than from the import
            // result, so the text the dialog hands on is what gets applied.
            Assert.True((bool)Call(form, "TryApplyResumeJsonToCustomize", (string)Member(review.GetType(), review, "get_ResumeJson")!, path));
            // FindNodeByText gives null when no node matches; the null-forgiving access on the
            // next line then throws instead of failing the assert.
            var work = TreeViewHelper.FindNodeByText(Panel(form).LeftTree.Nodes, "work");
            Assert.Equal(["Acme AS (Developer)"], work!.Nodes.Cast<TreeNode>().Select(node => node.Text));
        });
    }

    [Fact]
    public void Remove_in_the_tailored_trees_context_menu_asks_first_then_removes_the_node()
    {
        using var sandbox = new UserDataSandbox();

        OnUiThread(form =>
        {
            var panel = OpenSampleAndTailorItsWork(form);
            // Remove acts on the tailored tree's selection, so the work node is selected before
            // the menu item is clicked.
            panel.RightTree.SelectedNode = TreeViewHelper.FindNodeByText(panel.RightTree.Nodes, "work");
            var asked = false;
            using var confirm = new System.Windows.Forms.Timer { Interval = 100 };
            // Keeps looking on each tick until a window other than the main one holds a Yes
            // button, found by its DialogResult or its text; ticks that come before the
            // confirmation appears return early.
            confirm.Tick += (_, _) =>
            {
                var yes = Application.OpenForms.Cast<Form>().Where(open => open != form)
                    .SelectMany(open => open.Controls.OfType<Button>()).FirstOrDefault(button => button.DialogResult == DialogResult.Yes || button.Text.Contains("Yes"));
                if (yes is null) return;
                confirm.Stop();
                // Set only once the confirmation was found and answered, which is what shows that
                // Remove asked before removing.
                asked = true;
                yes.PerformClick();
            };
            confirm.Start();

            // The item is found by its localized text; PerformClick runs the handler
            // synchronously, and the timer above answers the confirmation that the handler shows.
            panel.RightTree.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == Shared.Localizer.Get("Context_Remove")).PerformClick();

            Assert.True(asked);
            // After a Yes answer the work node must be gone from the tailored tree.
            Assert.Null(TreeViewHelper.FindNodeByText(panel.RightTree.Nodes, "work"));
        });
    }

    /// <summary>Opens the sample résumé into the left tree and adds its work section to the tailored tree, as the menus do.</summary>
    private static CustomizePanel OpenSampleAndTailorItsWork(MainForm form)
    {
        // The sample résumé is read from the test output folder.
        var path = Path.Combine(AppContext.BaseDirectory, "sampledata", "sampleresume_en.json");
        // The return value is ignored here; the callers' later asserts on the trees show whether
        // the apply worked.
        Call(form, "TryApplyResumeJsonToCustomize", File.ReadAllText(path), path);
        var panel = Panel(form);
        panel.LeftTree.SelectedNode = TreeViewHelper.FindNodeByText(panel.LeftTree.Nodes, "work");
        // Adds whatever the left tree has selected, so the work node must be selected before this
        // call.
        Call(form, "AddSelectedLeftNodeToTailored");
        return panel;
    }

    /// <summary>
    /// Single throws unless exactly one CustomizePanel sits directly on the tab pages.
    /// </summary>
    private static CustomizePanel Panel(Form form) =>
        Tabs(form).TabPages.Cast<TabPage>().SelectMany(page => page.Controls.OfType<CustomizePanel>()).Single();

    /// <summary>
    /// Searches public and non-public, instance and static methods by name; an overloaded name
    /// throws an ambiguity error, and a null target works only for a static member.
    /// </summary>
    private static object? Member(Type type, object? target, string name, params object?[] args) =>
        type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(target, args);

    /// <summary>Waits for the window's task without the UI thread's context, as the other window tests do.</summary>
    private static T OffContext<T>(Func<Task<T>> start)
    {
        // The previous context is restored in finally, so the UI thread gets its context back even
        // when the task throws.
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            return start().GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
