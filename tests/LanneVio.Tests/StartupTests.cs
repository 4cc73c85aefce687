using System.Reflection;
using System.Windows.Forms;
using LanneVio.Abstractions;
using LanneVio.Shared;
using Xunit;

namespace LanneVio.Tests;

/// <summary>
/// Runs the program's start (Program.Main) with the per-user folder in a sandbox. Every window the
/// start opens is recorded and closed again, so Main runs to its end.
/// </summary>
[Collection(UserDataCollection.Name)]
public class StartupTests
{
    [Theory]
    [InlineData("--help")]
    [InlineData("--no-such-option")]
    public void Help_and_unknown_options_show_the_help_and_end_the_start(string option)
    {
        using var sandbox = new UserDataSandbox();

        var windows = WindowRecorder.RunMain(option);

        var help = Assert.Single(windows);
        Assert.Equal(Localizer.Get("Caption_Help"), help.Caption);
        Assert.Contains("--language", help.Message);
        // The start ended before the licence check: no trial was begun.
        Assert.False(File.Exists(Path.Combine(sandbox.AppFolder, Filenames.TrialStateFileName)));
    }

    [Fact]
    public void The_language_option_is_kept_even_when_the_start_ends_later()
    {
        using var sandbox = new UserDataSandbox();
        // The start then ends at the database step, before the machine's trial state is read.
        using var provider = new EnvironmentValue("Database__Profiles__Local__Provider", "NoSuchProvider");

        WindowRecorder.RunMain("--language", "de-DE");

        var settings = File.ReadAllText(Path.Combine(sandbox.AppFolder, Filenames.SettingsFileName));
        Assert.Contains("\"de-DE\"", settings);
    }

    [Fact]
    public void A_database_that_cannot_be_set_up_ends_the_start_with_its_message()
    {
        using var sandbox = new UserDataSandbox();
        using var provider = new EnvironmentValue("Database__Profiles__Local__Provider", "NoSuchProvider");

        var windows = WindowRecorder.RunMain();

        var message = Assert.Single(windows);
        Assert.Equal(Localizer.Get("Msg_DatabaseInitializationFailed"), message.Message);
        Assert.False(File.Exists(Path.Combine(sandbox.AppFolder, Filenames.TrialStateFileName)));
    }

    [Fact]
    public void An_invalid_licence_file_ends_the_start_with_its_message_when_no_other_file_is_chosen()
    {
        using var sandbox = new UserDataSandbox();
        Directory.CreateDirectory(sandbox.AppFolder);
        File.WriteAllText(Path.Combine(sandbox.AppFolder, Filenames.PaidLicenseFileName), "{\"licenseId\":\"x\"}");

        var windows = WindowRecorder.RunMain();

        Assert.Equal(2, windows.Count);
        Assert.Equal(Localizer.Get("Caption_LicenseDialog"), windows[0].Caption);
        var invalidFormat = Localizer.Get("Msg_LicensePaidInvalid");
        Assert.StartsWith(invalidFormat.Substring(0, invalidFormat.IndexOf('{')), windows[0].Message);
        // The second window is the licence file dialog; closing it ends the start without the main window.
        Assert.Equal(Localizer.Get("Caption_InstallLicenseDialog"), windows[1].Caption);
        Assert.DoesNotContain(windows, window => window.TypeName == nameof(MainForm));
    }

    private sealed class EnvironmentValue : IDisposable
    {
        private readonly string _name;
        private readonly string? _previous;

        public EnvironmentValue(string name, string value)
        {
            _name = name;
            _previous = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose() => Environment.SetEnvironmentVariable(_name, _previous);
    }
}

/// <summary>A window the start opened: its type, caption and (for a message box) its text.</summary>
internal sealed record RecordedWindow(string TypeName, string Caption, string Message);

/// <summary>Runs Program.Main on an STA thread and closes each window it opens, after recording it.</summary>
internal static class WindowRecorder
{
    public static List<RecordedWindow> RunMain(params string[] args)
    {
        var windows = new List<RecordedWindow>();
        WindowTestSupport.RunOnStaThread(() =>
        {
            using var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (_, _) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Visible)
                    {
                        continue;
                    }

                    windows.Add(new RecordedWindow(form.GetType().Name, form.Text, MessageOf(form)));
                    form.Close();
                }
            };
            timer.Start();
            WindowTestSupport.Program.GetMethod("Main", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, [args]);
        }, TimeSpan.FromSeconds(60));
        return windows;
    }

    /// <summary>The text of a message box (Mono keeps it in a field), or the form's labels.</summary>
    internal static string MessageOf(Form form)
    {
        var field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        if (field?.GetValue(form) is string text)
        {
            return text;
        }

        return string.Join(Environment.NewLine, form.Controls.OfType<Label>().Select(label => label.Text));
    }
}
