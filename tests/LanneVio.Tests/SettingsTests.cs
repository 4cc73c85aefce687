/*
 * Checks how ConfigurationService merges appsettings.json beside the program with the user's
 * settings.json in the sandbox folder, and how it saves and reapplies that merged result. It also
 * checks the command-line parser's language, help and unknown-option handling, and that the
 * applied culture reaches the main window. The settings dialog is driven by a WinForms timer that
 * fills the modal PropertyGrid and accepts it, and the saved file is then read back.
 * ShippedAppSettings makes sure the program-side file exists for the test. Thread cultures changed
 * by a test are restored in its finally block.
 */
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using LanneVio.Abstractions;
using LanneVio.Licensing;
using LanneVio.MyApplication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace LanneVio.Tests;

[Collection(UserDataCollection.Name)]
public class SettingsTests
{
    [Fact]
    public void Settings_survive_save_and_load_with_the_user_file_winning_over_appsettings()
    {
        using var sandbox = new UserDataSandbox();
        using var shipped = new ShippedAppSettings();
        var service = new ConfigurationService(new SilentLogger());
        // Defaults are read before any user file exists, giving the baseline for the comparisons.
        var defaults = service.Load().Settings!;
        Directory.CreateDirectory(sandbox.AppFolder);
        File.WriteAllText(Path.Combine(sandbox.AppFolder, "settings.json"), "{\"Language\":\"uk-UA\"}");

        // Language comes from the user file; the other values still come from appsettings.json.
        var config = service.Load();
        config.Settings!.AiCustomizeMaxSelectedNodes = 7;
        var saved = service.Save(config);
        // A fresh service reads the saved file from disk rather than any state held by the first
        // one.
        var reloaded = new ConfigurationService(new SilentLogger()).Load().Settings!;

        Assert.NotEqual("uk-UA", defaults.Language);
        Assert.True(saved);
        Assert.Equal("uk-UA", reloaded.Language);
        Assert.Equal(7, reloaded.AiCustomizeMaxSelectedNodes);
        // Outputfile was never in the user file, so it keeps the appsettings.json value.
        Assert.Equal(defaults.Outputfile, reloaded.Outputfile);
    }

    [Fact]
    public void The_language_option_changes_the_language_and_keeps_it()
    {
        using var sandbox = new UserDataSandbox();
        using var shipped = new ShippedAppSettings();
        var service = new ConfigurationService(new SilentLogger());
        var config = service.Load();
        // ApplyCulture changes the test thread's cultures, so both are saved here and restored in
        // finally.
        var uiCulture = Thread.CurrentThread.CurrentUICulture;
        var culture = Thread.CurrentThread.CurrentCulture;

        // Parse writes the language into config; the tuple reports whether it did, whether help
        // was asked for, and whether an unknown option appeared.
        var (cultureSet, helpRequested, unknown) = CommandLineParser.Parse(["--language", "nb"], config);
        service.Save(config);
        var reloaded = new ConfigurationService(new SilentLogger()).Load();
        try
        {
            service.ApplyCulture(reloaded);

            Assert.True(cultureSet);
            Assert.False(helpRequested || unknown);
            Assert.Equal("nb", reloaded.Settings!.Language);
            Assert.Equal("nb", Thread.CurrentThread.CurrentUICulture.Name);
            // The UI culture keeps the given neutral name, while the formatting culture becomes
            // the specific nb-NO.
            Assert.Equal("nb-NO", Thread.CurrentThread.CurrentCulture.Name);
            // The window, built after the culture is applied as the start does, reads Norwegian.
            WindowTestSupport.RunOnStaThread(() =>
            {
                // Culture is per thread, so it is applied again on the window's thread before the
                // host builds the form.
                service.ApplyCulture(reloaded);
                using var host = WindowTestSupport.BuildHost(reloaded, new LicenseContext(
                    LicenseType.Trial, "test-trial", "Test", DateOnly.FromDateTime(DateTime.Today.AddDays(14)), Enum.GetNames(typeof(EnumAppModules))));
                using var form = host.Services.GetRequiredService<MainForm>();
                form.Show();
                // The menu must carry the Norwegian help text.
                Assert.Contains("Hjelp", form.MainMenuStrip!.Items.Cast<ToolStripItem>().Select(item => item.Text));
            });
        }
        finally
        {
            Thread.CurrentThread.CurrentUICulture = uiCulture;
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void The_settings_dialog_saves_to_the_user_file_and_keeps_the_AI_values_without_the_AI_licence()
    {
        using var sandbox = new UserDataSandbox();
        using var shipped = new ShippedAppSettings();
        var config = new AppConfig(new AppSettings { Outputfile = "resume_tailored.json", Language = "en", AiCustomizeMaxSelectedNodes = 5 });
        // A paid licence without the AI module (CognitiveAssistant), made in the test.
        // A key stored under an earlier licence stays stored.
        var keyPath = Path.Combine(sandbox.AppFolder, Filenames.AiApiKeyFileName);
        Directory.CreateDirectory(sandbox.AppFolder);
        File.WriteAllText(keyPath, "stored");
        // The licence's module list holds only ExportTeamTailor, leaving the AI module out.
        var license = new LicenseContext(LicenseType.Full, "test-full", "Test", DateOnly.FromDateTime(DateTime.Today.AddDays(14)), ["ExportTeamTailor"]);
        WindowTestSupport.RunOnStaThread(() =>
        {
            using var host = WindowTestSupport.BuildHost(config, license);
            using var form = host.Services.GetRequiredService<MainForm>();
            form.Show();
            // A WinForms timer ticks through the message loop that the modal dialog runs, so this
            // handler runs while the invoke below is blocked.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                // ToArray copies the modal forms first, because closing one changes OpenForms
                // during the loop; any modal without a grid is closed.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                {
                    // In the grid: a new language, and the AI values and licence flag changed.
                    var grid = dialog.Controls.OfType<PropertyGrid>().SingleOrDefault();
                    if (grid is not null)
                    {
                        // The values are set through the type descriptor, the same way the grid
                        // writes its edits.
                        var properties = System.ComponentModel.TypeDescriptor.GetProperties(grid.SelectedObject);
                        properties["Language"]!.SetValue(grid.SelectedObject, "nb");
                        properties["AiFeatureLicensed"]!.SetValue(grid.SelectedObject, true);
                        properties["AiMaxSelectedNodes"]!.SetValue(grid.SelectedObject, 9);
                        properties["AiApiKey"]!.SetValue(grid.SelectedObject, "sk-test");
                        dialog.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        dialog.Close();
                    }
                }
            };
            timer.Start();
            // Calls the menu handler directly; it returns only after the timer has closed the
            // dialog.
            form.GetType().GetMethod("settingsToolStripMenuItem_Click", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [form, EventArgs.Empty]);
            timer.Stop();
        });

        var saved = new ConfigurationService(new SilentLogger()).Load().Settings!;
        // The saved language is expanded from nb to nb-NO. The AI limit stays 5 instead of 9,
        // because the licence lacks the AI module even though the grid's licence flag was set.
        Assert.Equal(("nb-NO", 5), (saved.Language, saved.AiCustomizeMaxSelectedNodes));
        // The key file keeps its earlier content; the key typed in the grid is not written.
        Assert.Equal("stored", File.ReadAllText(keyPath));
    }

    [Theory]
    [InlineData(new[] { "--help" }, true, false)]
    [InlineData(new[] { "--?" }, true, false)]
    [InlineData(new[] { "--verbose" }, false, true)]
    [InlineData(new[] { "resume.json", "--language" }, false, false)]
    public void Help_and_unknown_options_are_told_apart_from_plain_words(string[] args, bool help, bool unknown)
    {
        var config = new AppConfig(new AppSettings { Language = "en" });

        var (cultureSet, helpRequested, hasUnknown) = CommandLineParser.Parse(args, config);

        // No row sets a culture, so the language stays en.
        Assert.Equal((false, help, unknown), (cultureSet, helpRequested, hasUnknown));
        Assert.Equal("en", config.Settings!.Language);
    }

    /// <summary>
    /// The start requires appsettings.json beside the program; one is written for the test when
    /// the build shipped none.
    /// </summary>
    private sealed class ShippedAppSettings : IDisposable
    {
        private readonly string _path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        private readonly bool _written;

        public ShippedAppSettings()
        {
            if (!File.Exists(_path))
            {
                // A minimal file with just a language and an output file.
                File.WriteAllText(_path, "{\"Settings\":{\"Language\":\"en\",\"Outputfile\":\"resume_tailored.json\"}}");
                // Only a file written here is deleted on dispose; a file the build shipped is left
                // in place.
                _written = true;
            }
        }

        public void Dispose()
        {
            if (_written) File.Delete(_path);
        }
    }

    private sealed class SilentLogger : IAppLogger
    {
        public void LogTrace(string message, params object[] args) { }
        public void LogDebug(string message, params object[] args) { }
        public void LogInformation(string message, params object[] args) { }
        public void LogWarning(string message, params object[] args) { }
        public void LogError(Exception ex, string message, params object[] args) { }
        public void LogCritical(Exception ex, string message, params object[] args) { }
    }
}
