/*
 * Startup support for a Windows Forms program. It reads the version from a file beside the
 * executable and sends both Trace output and Serilog to one startup log under the temp folder. It
 * also hooks global exception handlers that forward to a crash report service when one is set, and
 * loads or installs licences. Licence loading passes the call-home settings and AppVersion, so
 * InitializeVersion must run first or the options carry a null version. Installing a licence file
 * reloads it through that same loader. Multi-user access is set up only when the loaded licence
 * enables that feature.
 */
using LanneVio.Abstractions;
using LanneVio.Ai;
using LanneVio.Converter;
using LanneVio.GitHub;
using LanneVio.Modules.AiCvManipulator;
using LanneVio.Modules.Cognitive;
using LanneVio.Modules.Customizer;
using LanneVio.Modules.Validator;
using LanneVio.MyApplication;
using LanneVio.Shared;
using LanneVio.Telemetry;
using LanneVio.Validator;
using LanneVio.ViewerHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ProjectHelios.ClientSdk;
using Serilog;
using Serilog.Events;
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.IO;

namespace LanneVio;

internal static partial class Program
{
    /// <summary>
    /// Null until InitializeVersion runs; after that it holds the trimmed VERSION file text or
    /// "Unknown".
    /// </summary>
    public static string AppVersion { get; private set; }
    private const string _versionFileName = "VERSION";
    private const int _defaultTrialDays = 14;
    /// <summary>
    /// The backslash makes Path.Combine produce two nested folders under the temp root, not one.
    /// </summary>
    private const string _startupLogFolderName = "Cynomex Consulting\\LanneVio";
    private const string _startupLogFileName = "lannevio-startup.log";
    /// <summary>
    /// Serializes appends from threads in this process; other writers to the same file are allowed
    /// through FileShare.ReadWrite.
    /// </summary>
    private static readonly Lock _startupLogSync = new();
    /// <summary>
    /// While this is null, TrySendCrashReport returns at once and no report is sent.
    /// </summary>
    private static CrashReportService _crashReportService;

    /// <summary>
    /// A null config gives a null CallHome, while a null licenseManager or logger throws before any
    /// load is tried.
    /// </summary>
    internal static LicenseLoadResult LoadLicenseWithConfiguredCallHome(
        ILicenseManager licenseManager,
        int trialDays,
        AppConfig config,
        IAppLogger logger)
    {
        ArgumentNullException.ThrowIfNull(licenseManager);
        ArgumentNullException.ThrowIfNull(logger);

        return licenseManager.LoadLicense(
            trialDays,
            new LicenseLoadOptions
            {
                CallHome = config?.LicenseCallHome,
                ClientVersion = AppVersion,
                Logger = logger
            });
    }

    /// <summary>
    /// Returns true only when the user picks a file, the install succeeds and the reload passes
    /// CheckLicenseLoad. licenseLoad is replaced only after a successful install, even if that
    /// reload then fails.
    /// </summary>
    private static bool TryInstallLicensefile(ILicenseManager licenseManager, AppConfig config, IAppLogger logger, ref LicenseLoadResult licenseLoad)
    {
        using (OpenFileDialog dlg = new OpenFileDialog())
        {
            dlg.Title = ResourceHelper.R("Caption_InstallLicenseDialog");
            dlg.Filter = ResourceHelper.R("OpenLicensefileFilter");
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.Multiselect = false;
            dlg.RestoreDirectory = true;
            // Cancelling the dialog falls through to the final return false and leaves licenseLoad
            // untouched.
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                var paidInstall = licenseManager.InstallPaidLicense(dlg.FileName);
                if (!paidInstall.Success)
                {
                    MessageBox.Show(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            ResourceHelper.R("Msg_LicenseInstallFailed"),
                            paidInstall.Error),
                        ResourceHelper.R("Caption_InstallLicenseDialog"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    // A failed install shows the manager's error text and keeps the previous
                    // licenseLoad.
                    return false;
                }

                MessageBox.Show(
                    ResourceHelper.R("Msg_LicenseInstalled"),
                    ResourceHelper.R("Menu_Help_InstallLicense"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // The licence is reloaded rather than trusting the install result, so status and
                // context come through the same path as at startup. A reload without context shows
                // its error text.
                licenseLoad = LoadLicenseWithConfiguredCallHome(licenseManager, _defaultTrialDays, config, logger);
                // The reload always uses the 14-day default trial length, whatever length the
                // caller used at startup.
                if (CheckLicenseLoad(licenseLoad, out var reloadError))
                {
                    return true;
                }

                MessageBox.Show(reloadError, ResourceHelper.R("Caption_LicenseDialog"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// A missing licence or one without the multi-user feature counts as success. Only an exception
    /// from the bootstrapper gives false, with its message in errorMessage, which is otherwise
    /// empty.
    /// </summary>
    internal static bool TryInitializeMultiUserAccess(ILicenseContext license, IServiceProvider services, out string errorMessage)
    {
        ArgumentNullException.ThrowIfNull(services);
        errorMessage = string.Empty;

        if (license == null || !LicensedFeatures.IsMultiUserFeatureLicensed(license))
        {
            // Setting Context to null stops a user context from an earlier licence staying active
            // once the feature is no longer licensed.
            services.GetRequiredService<CurrentUserContextHolder>().Context = null;
            return true;
        }

        try
        {
            services.GetRequiredService<MultiUserAccessBootstrapper>().InitializeForLicense(license);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Registration is skipped without error when the ProjectHelios section or its base address is
    /// missing, or when the address is not absolute, e.g. "api/v1".
    /// </summary>
    private static void RegisterProjectHeliosClientSdk(IServiceCollection services, AppConfig config)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(config);

        if (!Uri.TryCreate(config.ProjectHelios?.BaseAddress, UriKind.Absolute, out Uri baseAddress))
        {
            return;
        }

        services.AddProjectHeliosClientSdk(options =>
        {
            options.BaseAddress = baseAddress;
            options.ApplicationId = "lannevio";
            options.TenantId = config.ProjectHelios?.DefaultTenantId;
        });
    }

    /// <summary>
    /// An empty VERSION file yields an empty string, not "Unknown"; only a missing file or a read
    /// exception gives "Unknown".
    /// </summary>
    private static void InitializeVersion()
    {
        try
        {
            string versionPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _versionFileName);
            AppVersion = File.Exists(versionPath) ? File.ReadAllText(versionPath).Trim() : "Unknown";
        }
        catch
        {
            AppVersion = "Unknown";
        }
    }

    /// <summary>
    /// UI-thread and AppDomain exceptions are reported and then shown in a dialog. Unobserved task
    /// exceptions are only reported, with no dialog.
    /// </summary>
    private static void SetupGlobalExceptionHandlers()
    {
        Application.ThreadException += (sender, threadArgs) =>
        {
            TrySendCrashReport(threadArgs.Exception, "Application.ThreadException", isTerminating: false);
            MessageBox.Show(
                string.Format(
                    CultureInfo.CurrentCulture,
                    ResourceHelper.R("Msg_UnhandledUiException"),
                    Environment.NewLine,
                    threadArgs.Exception.Message),
                ResourceHelper.R("Caption_ApplicationError"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        };

        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
        {
            // An exception object that is not an Exception is neither reported nor shown.
            if (args.ExceptionObject is Exception ex)
            {
                TrySendCrashReport(ex, "AppDomain.CurrentDomain.UnhandledException", args.IsTerminating);
                MessageBox.Show(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        ResourceHelper.R("Msg_UnhandledException"),
                        Environment.NewLine,
                        ex.Message),
                    ResourceHelper.R("Caption_ApplicationError"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, args) =>
        {
            TrySendCrashReport(args.Exception, "TaskScheduler.UnobservedTaskException", isTerminating: false);
        };
    }

    private static void TrySendCrashReport(Exception exception, string source, bool isTerminating)
    {
        if (_crashReportService is null)
        {
            return;
        }

        // Blocking on the async send makes the report finish before the dialog appears, and before
        // a terminating process goes on to exit.
        _crashReportService.TrySendUnhandledExceptionAsync(exception, source, isTerminating).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Write and WriteLine both append a complete timestamped line, so a Write followed by a
    /// WriteLine lands on two separate lines.
    /// </summary>
    private sealed class TimestampedTraceListener : TraceListener
    {
        private readonly string _logFilePath;

        public TimestampedTraceListener(string logFilePath)
        {
            _logFilePath = logFilePath;
        }

        public override void WriteLine(string message)
        {
            AppendStartupLogLine(message ?? string.Empty, _logFilePath);
        }

        public override void Write(string message)
        {
            AppendStartupLogLine(message ?? string.Empty, _logFilePath);
        }
    }

    private static void ConfigureTraceListeners()
    {
        string logFilePath = GetStartupLogFilePath();
        // Publishes the log path through an environment variable, so other code in the process and
        // child processes can read it.
        Environment.SetEnvironmentVariable("LANNEVIO_LOG_PATH", logFilePath);

        TimestampedTraceListener listener = new TimestampedTraceListener(logFilePath);

        // Clearing removes any listener registered earlier. A DefaultTraceListener is then added
        // back so output still reaches an attached debugger.
        Trace.Listeners.Clear();
        Trace.Listeners.Add(listener);
        Trace.Listeners.Add(new DefaultTraceListener());
        // Flushing after each write keeps the startup log complete if the process dies soon
        // afterwards.
        Debug.AutoFlush = true;
        Trace.AutoFlush = true;
    }

    internal static string GetStartupLogFilePath()
    {
        return GetStartupLogFilePathForRoot(Path.GetTempPath());
    }

    /// <summary>
    /// For a temp root of C:\Temp\, the result is C:\Temp, then the two nested folders of the
    /// folder constant, then lannevio-startup.log.
    /// </summary>
    internal static string GetStartupLogFilePathForRoot(string tempRoot)
    {
        // A null, empty or whitespace root throws instead of producing a path relative to the
        // working directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(tempRoot);

        return Path.Combine(
            tempRoot,
            _startupLogFolderName,
            _startupLogFileName);
    }

    /// <summary>
    /// A null path falls back to the temp startup log. The directory is created on every call, so
    /// the log can be written before any other setup has run.
    /// </summary>
    internal static void AppendStartupLogLine(string message, string logFilePath = null)
    {
        string targetPath = logFilePath ?? GetStartupLogFilePath();
        string directoryPath = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // Local time with the invariant culture keeps the bracketed stamp in a fixed digit format
        // whatever the UI culture is.
        string line = $"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}] {message}{Environment.NewLine}";

        // The lock spans opening, writing and disposing, so lines from different threads do not
        // interleave. IO and access errors are swallowed, so a locked file drops the line.
        using (_startupLogSync.EnterScope())
        {
            try
            {
                using FileStream stream = new FileStream(targetPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                using StreamWriter writer = new StreamWriter(stream);
                writer.Write(line);
            }
            catch (IOException)
            {
                // Best effort logging only.
            }
            catch (UnauthorizedAccessException)
            {
                // Best effort logging only.
            }
        }
    }

    /// <summary>
    /// Writes to the same file as the trace listener, so shared: true is needed for both to append.
    /// Minimum levels come from the Settings:Serilog keys and default to Information, with Warning
    /// overrides for Microsoft and System.
    /// </summary>
    private static Serilog.Core.Logger CreateSerilogLogger(IConfiguration configuration)
    {
        string logFilePath = GetStartupLogFilePath();
        LogEventLevel defaultLevel = ParseSerilogLevel(
            configuration["Settings:Serilog:MinimumLevel:Default"],
            LogEventLevel.Information);
        LogEventLevel microsoftLevel = ParseSerilogLevel(
            configuration["Settings:Serilog:MinimumLevel:Override:Microsoft"],
            LogEventLevel.Warning);
        LogEventLevel systemLevel = ParseSerilogLevel(
            configuration["Settings:Serilog:MinimumLevel:Override:System"],
            LogEventLevel.Warning);

        return new LoggerConfiguration()
            .MinimumLevel.Is(defaultLevel)
            .MinimumLevel.Override("Microsoft", microsoftLevel)
            .MinimumLevel.Override("System", systemLevel)
            .Enrich.FromLogContext()
            .WriteTo.File(
                path: logFilePath,
                rollingInterval: RollingInterval.Infinite,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 1024L * 1024L * 1024L,
                rollOnFileSizeLimit: false,
                shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    /// <summary>
    /// Parsing ignores case, so "debug" gives Debug, and numeric text parses too, e.g. "1" gives
    /// Debug. Null, empty or unknown text returns the fallback.
    /// </summary>
    private static LogEventLevel ParseSerilogLevel(string configuredLevel, LogEventLevel fallback)
    {
        return Enum.TryParse<LogEventLevel>(configuredLevel, ignoreCase: true, out LogEventLevel parsedLevel)
            ? parsedLevel
            : fallback;
    }

    /// <summary>
    /// If the resource lookup or formatting throws, the catch shows fixed text and a fixed caption
    /// that need no resources, so some message still appears.
    /// </summary>
    private static void ShowFatalStartupMessage(Exception ex)
    {
        try
        {
            MessageBox.Show(
                string.Format(
                    CultureInfo.CurrentCulture,
                    ResourceHelper.R("Msg_UnhandledException"),
                    Environment.NewLine,
                    ex.Message),
                ResourceHelper.R("Caption_ApplicationError"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        catch
        {
            MessageBox.Show(
                "Uventet feil ved oppstart." + Environment.NewLine + Environment.NewLine + ex.Message,
                "LanneVio",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private static void ShowHelp()
    {
        // The name comes from the first command-line argument. The help resource receives it as
        // {0} and a newline as {1}.
        string exeName = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
        MessageBox.Show(
            string.Format(
                CultureInfo.CurrentCulture,
                ResourceHelper.R("Msg_HelpText"),
                exeName,
                Environment.NewLine),
            ResourceHelper.R("Caption_Help"),
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }
}
