using System.Globalization;
using LanneVio.Abstractions;
using LanneVio.MyApplication;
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
        var defaults = service.Load().Settings!;
        Directory.CreateDirectory(sandbox.AppFolder);
        File.WriteAllText(Path.Combine(sandbox.AppFolder, "settings.json"), "{\"Language\":\"uk-UA\"}");

        var config = service.Load();
        config.Settings!.AiCustomizeMaxSelectedNodes = 7;
        var saved = service.Save(config);
        var reloaded = new ConfigurationService(new SilentLogger()).Load().Settings!;

        Assert.NotEqual("uk-UA", defaults.Language);
        Assert.True(saved);
        Assert.Equal("uk-UA", reloaded.Language);
        Assert.Equal(7, reloaded.AiCustomizeMaxSelectedNodes);
        Assert.Equal(defaults.Outputfile, reloaded.Outputfile);
    }

    [Fact]
    public void The_language_option_changes_the_language_and_keeps_it()
    {
        using var sandbox = new UserDataSandbox();
        using var shipped = new ShippedAppSettings();
        var service = new ConfigurationService(new SilentLogger());
        var config = service.Load();
        var uiCulture = Thread.CurrentThread.CurrentUICulture;
        var culture = Thread.CurrentThread.CurrentCulture;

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
            Assert.Equal("nb-NO", Thread.CurrentThread.CurrentCulture.Name);
        }
        finally
        {
            Thread.CurrentThread.CurrentUICulture = uiCulture;
            Thread.CurrentThread.CurrentCulture = culture;
        }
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
                File.WriteAllText(_path, "{\"Settings\":{\"Language\":\"en\",\"Outputfile\":\"resume_tailored.json\"}}");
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
