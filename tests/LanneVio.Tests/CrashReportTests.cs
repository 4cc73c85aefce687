/*
 * Checks that the crash report service posts an unhandled exception to the server, and that a post
 * which fails is logged rather than thrown. Each case builds the service through CreateService
 * against a loopback HttpListener from UserDataSandbox, so requests go to a local port. The first
 * case writes an installation id file into the sandboxed per-user folder before the service is
 * created. A background task then captures the single request and answers it. RecordingLogger
 * keeps the exceptions passed to LogError, and both cases check that list.
 */
using System.Text.Json;
using LanneVio.Abstractions;
using LanneVio.MyApplication;
using Microsoft.Extensions.DependencyInjection;
using ProjectHelios.ClientSdk;
using Xunit;

namespace LanneVio.Tests;

/// <summary>
/// Runs these cases one at a time with the other sandbox users, because UserDataSandbox changes a
/// process-wide environment variable that the per-user folder follows.
/// </summary>
[Collection(UserDataCollection.Name)]
public class CrashReportTests
{
    [Fact]
    public async Task A_crash_report_reaches_the_server_with_the_exception_type_and_message()
    {
        using var sandbox = new UserDataSandbox();
        Directory.CreateDirectory(sandbox.AppFolder);
        // The InstallationId assertion below depends on this file existing before the service
        // first needs the id.
        File.WriteAllText(Path.Combine(sandbox.AppFolder, "installation-id.json"), "{\"installationId\":\"inst-42\"}");
        using var listener = UserDataSandbox.StartListener(out var baseAddress);
        // Started before the send so the listener is already waiting; it handles exactly one
        // request and hands back method, path and body for the checks after the send completes.
        var received = Task.Run(async () =>
        {
            var http = await listener.GetContextAsync();
            using var reader = new StreamReader(http.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            // The answer is a bare 202 with no body, and the empty Errors check expects the
            // service to accept that as success.
            http.Response.StatusCode = 202;
            http.Response.Close();
            return (http.Request.HttpMethod, http.Request.Url.AbsolutePath, body);
        });
        var logger = new RecordingLogger();
        var crashReports = CreateService(baseAddress, logger);

        await crashReports.TrySendUnhandledExceptionAsync(Thrown(), "AppDomain.CurrentDomain.UnhandledException", isTerminating: true);
        var (method, path, body) = await received;

        Assert.Equal(("POST", "/api/crash-reports"), (method, path));
        var report = JsonDocument.Parse(body).RootElement;
        Assert.Equal("System.InvalidOperationException", report.GetProperty("ExceptionType").GetString());
        Assert.Equal("Boom", report.GetProperty("ExceptionMessage").GetString());
        Assert.Equal("inst-42", report.GetProperty("InstallationId").GetString());
        Assert.Equal("tenant-1", report.GetProperty("TenantId").GetString());
        Assert.Equal("1.2.3", report.GetProperty("ApplicationVersion").GetString());
        // Only the shape is checked, because the runtime identifier depends on the machine, for
        // example linux-x64.
        Assert.Matches("^(linux|osx|win)-[a-z0-9]+$", report.GetProperty("RuntimeIdentifier").GetString());
        // The flag travels as a metadata string, so the bool true arrives in its ToString form.
        Assert.Equal("True", report.GetProperty("Metadata").GetProperty("isTerminating").GetString());
        Assert.Empty(logger.Errors);
    }

    [Fact]
    public async Task A_crash_report_that_cannot_be_sent_is_logged_and_never_thrown()
    {
        using var sandbox = new UserDataSandbox();
        Uri baseAddress;
        // The listener is started and disposed at once, leaving an address whose port no longer
        // listens, so the send cannot connect.
        using (UserDataSandbox.StartListener(out baseAddress))
        {
        }

        var logger = new RecordingLogger();
        await CreateService(baseAddress, logger).TrySendUnhandledExceptionAsync(Thrown(), "Application.ThreadException", isTerminating: false);

        // Exactly one logged error, and the fact that execution reaches here shows the failure did
        // not escape the call.
        Assert.Single(logger.Errors);
    }

    /// <summary>
    /// Builds the real SDK client through dependency injection at the given address, plus an
    /// AppConfig with the same address and a default tenant; the fixed version provider makes
    /// ApplicationVersion predictable.
    /// </summary>
    private static CrashReportService CreateService(Uri baseAddress, IAppLogger logger)
    {
        var services = new ServiceCollection()
            .AddProjectHeliosClientSdk(options =>
            {
                options.BaseAddress = baseAddress;
                options.ApplicationId = "lannevio";
            })
            .BuildServiceProvider();
        var config = new AppConfig
        {
            ProjectHelios = new ProjectHeliosSettings { BaseAddress = baseAddress.ToString(), DefaultTenantId = "tenant-1" }
        };
        return new CrashReportService(services.GetRequiredService<IProjectHeliosClientSdk>(), config, logger, appVersionProvider: () => "1.2.3");
    }

    /// <summary>
    /// Throwing and catching gives the exception a filled stack trace, as a real crash has, unlike
    /// one that is only constructed.
    /// </summary>
    private static Exception Thrown()
    {
        try
        {
            throw new InvalidOperationException("Boom");
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    private sealed class RecordingLogger : IAppLogger
    {
        public List<Exception> Errors { get; } = new();
        public void LogTrace(string message, params object[] args) { }
        public void LogDebug(string message, params object[] args) { }
        public void LogInformation(string message, params object[] args) { }
        public void LogWarning(string message, params object[] args) { }
        /// <summary>
        /// Only LogError records anything, so errors logged at the critical level are not counted.
        /// </summary>
        public void LogError(Exception ex, string message, params object[] args) => Errors.Add(ex);
        public void LogCritical(Exception ex, string message, params object[] args) { }
    }
}
