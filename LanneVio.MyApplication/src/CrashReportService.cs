/*
 * Turns an exception into a crash-report request and hands it to an optional SDK client to send.
 * The report joins the exception's type, message and stack trace with a tenant id from config, an
 * installation id read from a JSON file under the user's application data folder, and a runtime
 * identifier fixed at construction. The constructor can take the loader, version provider, clock
 * and runtime identifier, which makes reports deterministic in tests. Past its argument checks,
 * sending does not throw: with no SDK it only logs, and creation or send failures are logged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanneVio.Abstractions;
using ProjectHelios.ClientSdk;
using ProjectHelios.Contracts;

namespace LanneVio.MyApplication;

public sealed class CrashReportService
{
    private const string _applicationId = "lannevio";

    private readonly IProjectHeliosClientSdk? _sdk;
    private readonly AppConfig _config;
    private readonly IAppLogger _logger;
    private readonly Func<string?, string?> _installationIdLoader;
    private readonly Func<string?> _appVersionProvider;
    private readonly Func<DateTime> _utcNow;
    private readonly string _runtimeIdentifier;

    public CrashReportService(
        IProjectHeliosClientSdk? sdk,
        AppConfig config,
        IAppLogger logger,
        Func<string?, string?>? installationIdLoader = null,
        Func<string?>? appVersionProvider = null,
        Func<DateTime>? utcNow = null,
        string? runtimeIdentifier = null)
    {
        _sdk = sdk;
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The default loader reads the file again for every report. Nothing is cached.
        _installationIdLoader = installationIdLoader ?? LoadInstallationId;
        // Without a provider, ApplicationVersion is null.
        _appVersionProvider = appVersionProvider ?? (() => null);
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // Built from the OS and process architecture, so an x64 process on Windows gives
        // "win-x64". Any OS other than Windows or macOS is reported as linux.
        _runtimeIdentifier = string.IsNullOrWhiteSpace(runtimeIdentifier)
            ? $"{(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win" : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx" : "linux")}-{RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}"
            : runtimeIdentifier;
    }

    public CrashReportRequest CreateCrashReport(Exception exception, string source, bool isTerminating)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentException.ThrowIfNullOrWhiteSpace(source);

        // An exception that was never thrown has a null StackTrace, so its full ToString text is
        // used instead.
        var stackTrace = exception.StackTrace ?? exception.ToString();
        var installationFileName = _config.LicenseCallHome?.InstallationIdFileName ?? "installation-id.json";

        // Metadata keys compare case-insensitively. The thread entry is the id of the thread
        // building the report, which can differ from the thread that threw.
        return new CrashReportRequest
        {
            ApplicationId = _applicationId,
            TenantId = _config.ProjectHelios?.DefaultTenantId,
            InstallationId = _installationIdLoader(installationFileName),
            StackTrace = stackTrace,
            ExceptionType = exception.GetType().FullName ?? exception.GetType().Name,
            ExceptionMessage = exception.Message,
            ApplicationVersion = _appVersionProvider(),
            RuntimeIdentifier = _runtimeIdentifier,
            CrashTime = _utcNow(),
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["source"] = source,
                ["isTerminating"] = isTerminating.ToString(),
                ["thread"] = Environment.CurrentManagedThreadId.ToString()
            }
        };
    }

    public async Task TrySendUnhandledExceptionAsync(
        Exception exception,
        string source,
        bool isTerminating,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentException.ThrowIfNullOrWhiteSpace(source);

        // A null SDK means reporting is off, so the call only logs at debug level.
        if (_sdk is null)
        {
            _logger.LogDebug("Prosjekt Helios crash reporting er ikke konfigurert.");
            return;
        }

        // Report creation sits inside the try, so a malformed installation-id file is logged
        // instead of escaping from an unhandled-exception path.
        try
        {
            var report = CreateCrashReport(exception, source, isTerminating);
            await _sdk.SendCrashReportAsync(report, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kunne ikke sende krasjrapport til Project Helios.");
        }
    }

    private static string? LoadInstallationId(string? fileName)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // CreateCrashReport always passes a non-null name, which the null-forgiving operator
        // relies on.
        var installationPath = Path.Combine(appData, "Cynomex Consulting", "LanneVio", fileName!);
        if (!File.Exists(installationPath))
            return null;

        using var stream = File.OpenRead(installationPath);
        using var document = JsonDocument.Parse(stream);
        // GetString throws when installationId is present but is neither a string nor null. That
        // error reaches the caller's catch.
        return document.RootElement.TryGetProperty("installationId", out var value)
            ? value.GetString()
            : null;
    }
}
