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

internal static class Program
{
    public static string AppVersion { get; private set; }
    private const string _versionFileName = "VERSION";
    private const int _defaultTrialDays = 14;
    private const string _startupLogFolderName = "Cynomex Consulting\\LanneVio";
    private const string _startupLogFileName = "lannevio-startup.log";
    private static readonly Lock _startupLogSync = new();
    private static CrashReportService _crashReportService;

    [STAThread]
    public static void Main(string[] args)
    {
        // This runs outside the try, so a failure here is not shown by ShowFatalStartupMessage.
        ConfigureTraceListeners();

        try
        {
            // Handlers are registered first so even early startup failures show a message.
            SetupGlobalExceptionHandlers();
            InitializeVersion();

            ApplicationConfiguration.Initialize();

            try
            {
                // Any failure is ignored and startup continues with the mode already in effect.
                Application.SetHighDpiMode(HighDpiMode.SystemAware);
            }
            catch { }

            SC.Module.Logger.Logger legacyLogger = new SC.Module.Logger.Logger();
            LegacyLoggerAdapter logger = new LegacyLoggerAdapter(legacyLogger);

            ConfigurationService configService = new ConfigurationService(logger);
            AppConfig config = configService.Load();
            AiProviders.ApplyConfiguredModels(config.AiProviderModels);
            JsonResumeSchemaSettings.Configure(config.Settings?.JsonResumeSchemaPath);
            StartupTelemetryReporter startupTelemetry = new StartupTelemetryReporter(
                config,
                new NdjsonStartupTelemetrySink(config),
                logger);

            var parsed = CommandLineParser.Parse(args, config);
            bool changed = parsed.Changed;
            bool don = parsed.DisplayOnly;
            bool eon = parsed.ExportOnly;

            // Display-only or export-only requests show help and exit before configuration is
            // saved or the database is touched.
            if (don || eon)
            {
                ShowHelp();
                return;
            }

            if (changed)
            {
                // Saved only when parsing changed the configuration, so command-line overrides
                // persist for later runs.
                configService.Save(config);
            }

            // Applied before the database and licence steps, so their messages use the configured
            // culture.
            configService.ApplyCulture(config);

            try
            {
                EnsureDatabaseInitialized(config, logger);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Database initialization failed during startup.");
                MessageBox.Show(
                    ResourceHelper.R("Msg_DatabaseInitializationFailed"),
                    ResourceHelper.R("Caption_ApplicationError"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // A database failure ends startup before any licence check.
                return;
            }

            ILicenseManager licenseManager = CreateLicenseManager();
            LicenseLoadResult licenseLoad = LoadLicenseWithConfiguredCallHome(
                licenseManager,
                _defaultTrialDays,
                config,
                logger);
            // Tracked whatever the outcome, including failed loads.
            startupTelemetry.TrackLicenseCheck(AppVersion, licenseLoad);
            string errorMessage;
            if (!CheckLicenseLoad(licenseLoad, out errorMessage))
            {
                MessageBox.Show(
                    errorMessage,
                    ResourceHelper.R("Caption_LicenseDialog"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // Only an expired trial or an invalid paid licence offers installing a licence
                // file.
                if (licenseLoad.Status == LicenseStatus.TrialExpired || licenseLoad.Status == LicenseStatus.PaidLicenseInvalid)
                {
                    // licenseLoad is passed by ref and replaced by the reload result, so the
                    // Context stored in the holder below comes from the reloaded licence.
                    if (!TryInstallLicensefile(licenseManager, config, logger, ref licenseLoad))
                    {
                        return;
                    }
                }
            }

            using IHost host = BuildHost(args, legacyLogger, config, licenseManager);
            try
            {
                // The ILicenseContext registration resolves this holder once and caches the result
                // for the host's lifetime, and it throws while Context is still null. Set the
                // holder before anything that depends on ILicenseContext is resolved.
                host.Services.GetRequiredService<LicenseContextHolder>().Context = licenseLoad.Context;
                // From here on, the global exception handlers can send crash reports. Before this
                // point they only show a message box.
                _crashReportService = host.Services.GetRequiredService<CrashReportService>();
                string multiUserErrorMessage;
                if (!TryInitializeMultiUserAccess(licenseLoad.Context, host.Services, out multiUserErrorMessage))
                {
                    MessageBox.Show(
                        multiUserErrorMessage,
                        ResourceHelper.R("Caption_MultiUserAccess"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }
                // Tracked only after multi-user access has initialized.
                startupTelemetry.TrackAppStarted(AppVersion, licenseLoad);

                var mainForm = host.Services.GetRequiredService<MainForm>();
                Application.Run(mainForm);
            }
            finally
            {
                // Cleared before the host stops, so handlers firing during shutdown never use a
                // service whose host is being torn down.
                _crashReportService = null;
                host.StopAsync().GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            ShowFatalStartupMessage(ex);
        }
    }

    /// <summary>
    /// config may be null, which leaves CallHome null. licenseManager and logger must not be null.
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
    /// Returns true only when the user picks a file, the install succeeds and the reload yields a
    /// context. A cancelled dialog, a failed install or a reload without context all return false.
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
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                var paidInstall = licenseManager.InstallPaidLicense(dlg.FileName);
                if (!paidInstall.Success)
                {
                    MessageBox.Show(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            ResourceHelper.R("Msg_LicenseInstallFailed"),
                            "BAD"),
                        ResourceHelper.R("Caption_InstallLicenseDialog"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return false;
                }

                MessageBox.Show(
                    ResourceHelper.R("Msg_LicenseInstalled"),
                    ResourceHelper.R("Menu_Help_InstallLicense"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // The licence is reloaded rather than trusting the install result, so status and
                // context come through the same path as at startup. The reload's error text is
                // discarded.
                licenseLoad = LoadLicenseWithConfiguredCallHome(licenseManager, _defaultTrialDays, config, logger);
                return CheckLicenseLoad(licenseLoad, out _);
            }
        }
        return false;
    }

    /// <summary>
    /// Any non-null context counts as success, whatever the status. Blank licence or trial paths
    /// are replaced by the localized unknown-path text before formatting.
    /// </summary>
    private static bool CheckLicenseLoad(LicenseLoadResult licenseLoad, out string errorMessage)
    {
        if (licenseLoad.Context != null)
        {
            errorMessage = string.Empty;
            return true;
        }

        string unknownPath = ResourceHelper.R("Msg_UnknownPath");
        string paidLicensePath = string.IsNullOrWhiteSpace(licenseLoad.PaidLicensePath)
            ? unknownPath
            : licenseLoad.PaidLicensePath;
        string trialStatePath = string.IsNullOrWhiteSpace(licenseLoad.TrialStatePath)
            ? unknownPath
            : licenseLoad.TrialStatePath;

        switch (licenseLoad.Status)
        {
            case LicenseStatus.PaidLicenseInvalid:
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    ResourceHelper.R("Msg_LicensePaidInvalid"),
                    licenseLoad.Message,
                    paidLicensePath);
                break;
            case LicenseStatus.CallHomeRejected:
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    ResourceHelper.R("Msg_LicenseCallHomeRejected"),
                    licenseLoad.Message,
                    paidLicensePath);
                break;
            case LicenseStatus.CallHomeUnavailable:
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    ResourceHelper.R("Msg_LicenseCallHomeUnavailable"),
                    licenseLoad.Message,
                    paidLicensePath);
                break;
            case LicenseStatus.TrialExpired:
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    ResourceHelper.R("Msg_LicenseTrialExpired"),
                    licenseLoad.Message);
                break;
            case LicenseStatus.TrialStateCorrupt:
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    ResourceHelper.R("Msg_LicenseTrialCorrupt"),
                    licenseLoad.Message,
                    trialStatePath);
                break;
            default:
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    ResourceHelper.R("Msg_LicenseLoadFailed"),
                    licenseLoad.Status,
                    licenseLoad.Message);
                break;
        }

        return false;
    }

    internal static ILicenseManager CreateLicenseManager()
    {
        return StartupCompositionRoot.CreateLicenseManager();
    }

    internal static void EnsureDatabaseInitialized(AppConfig config, IAppLogger logger)
    {
        StartupCompositionRoot.EnsureDatabaseInitialized(config, logger);
    }

    /// <summary>
    /// With no licence, or without the multi-user feature, the current-user context is cleared and
    /// startup continues as single user. Bootstrapper exceptions become the error text and return
    /// false.
    /// </summary>
    internal static bool TryInitializeMultiUserAccess(ILicenseContext license, IServiceProvider services, out string errorMessage)
    {
        ArgumentNullException.ThrowIfNull(services);
        errorMessage = string.Empty;

        if (license == null || !LicensedFeatures.IsMultiUserFeatureLicensed(license))
        {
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

    private static IHost BuildHost(string[] args, SC.Module.Logger.Logger legacyLogger, AppConfig config, ILicenseManager licenseManager)
    {
        // CreateDefaultBuilder also takes args as a configuration source, so command-line values
        // can set the Settings:Serilog keys read in CreateSerilogLogger.
        return Host.CreateDefaultBuilder(args)
            .ConfigureServices(
                (context, services) =>
                {
                    // This is the same logger instance used before the host existed, so pre-host
                    // and host logging share one sink.
                    services.AddSingleton(legacyLogger);

                    services.AddSingleton(config);
                    services.AddSingleton(licenseManager);
                    services.AddSingleton<LicenseContextHolder>();
                    services.AddSingleton<CurrentUserContextHolder>();
                    // This factory runs on first resolution only. If it runs before Program sets
                    // the holder, it throws instead of returning null.
                    services.AddSingleton<ILicenseContext>(sp => sp.GetRequiredService<LicenseContextHolder>().Context
                        ?? throw new InvalidOperationException(ResourceHelper.R("Error_LicenseContextNotSet")));

                    services.AddLogging(
                        logging =>
                        {
                            logging.ClearProviders();
                            // ClearProviders removes the default host providers so only Serilog
                            // receives Microsoft logging. dispose: true lets host disposal flush
                            // and close the Serilog logger.
                            logging.AddSerilog(CreateSerilogLogger(context.Configuration), dispose: true);
                        });

                    services.AddHttpClient();
                    RegisterProjectHeliosClientSdk(services, config);

                    services.AddHttpClient<GitHubBrowserService>(client =>
                    {
                        // The trailing slash keeps relative request paths appended to the base
                        // address instead of replacing its last segment.
                        client.BaseAddress = new Uri("https://api.github.com/");
                        client.Timeout = TimeSpan.FromSeconds(30);
                    });
                    services.AddSingleton<GitHubCredentialStore>();

                    services.AddHttpClient<OpenAiProvider>();
                    services.AddHttpClient<AzureOpenAiProvider>();
                    services.AddHttpClient<AnthropicProvider>();
                    services.AddHttpClient<GeminiProvider>();
                    services.AddHttpClient<OllamaProvider>();
                    // Each registration forwards to the typed HttpClient registration above.
                    // Resolving IEnumerable<IAiProvider> yields all five providers, in this order.
                    services.AddTransient<IAiProvider>(sp => sp.GetRequiredService<OpenAiProvider>());
                    services.AddTransient<IAiProvider>(sp => sp.GetRequiredService<AzureOpenAiProvider>());
                    services.AddTransient<IAiProvider>(sp => sp.GetRequiredService<AnthropicProvider>());
                    services.AddTransient<IAiProvider>(sp => sp.GetRequiredService<GeminiProvider>());
                    services.AddTransient<IAiProvider>(sp => sp.GetRequiredService<OllamaProvider>());
                    services.AddTransient<AiProviderFactory>();
                    services.AddTransient<IAiRewriteAssistant, MultiProviderRewriteAssistant>();
                    services.AddSingleton<LanneVio.Abstractions.IAiPromptService, AiPromptService>();
                    services.AddSingleton<IAppLogger>(sp => new LegacyLoggerAdapter(
                        legacyLogger,
                        sp.GetService<Microsoft.Extensions.Logging.ILogger<LegacyLoggerAdapter>>()));
                    // GetService rather than GetRequiredService, because the SDK is registered
                    // only when a valid absolute base address is configured. AppVersion is passed
                    // as a delegate, so each report reads its current value.
                    services.AddSingleton<CrashReportService>(sp => new CrashReportService(
                        sp.GetService<IProjectHeliosClientSdk>(),
                        config,
                        sp.GetRequiredService<IAppLogger>(),
                        null,
                        () => AppVersion));
                    StartupCompositionRoot.RegisterClientLicenseMessageService(services);
                    services.AddSingleton<IWindowsIdentityProvider, WindowsIdentityProvider>();
                    services.AddSingleton<MultiUserAccessBootstrapper>();
                    services.AddSingleton<JsonValidationHelper>();
                    services.AddTransient<Converters>();
                    services.AddTransient<CustomizePanel>();
                    services.AddTransient<AiAssistedCvManipulatorPanel>();
                    services.AddTransient<CognitivePanel>();
                    services.AddTransient<ValidatorPanel>();
                    services.AddSingleton<ViewerServer>();
                    services.AddTransient<MainForm>();
                })
            .Build();
    }

    private static void RegisterProjectHeliosClientSdk(IServiceCollection services, AppConfig config)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(config);

        // A missing or relative base address silently skips the SDK registration. Crash reports
        // then get a null client.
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
    /// VERSION is read from the application directory and trimmed. If it is missing or unreadable,
    /// the version is "Unknown".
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

    private static void SetupGlobalExceptionHandlers()
    {
        // Covers exceptions on the UI thread. The application keeps running after the message.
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
            // Non-Exception throw objects are ignored.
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

        // Only reported; no message box is shown.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, args) =>
        {
            TrySendCrashReport(args.Exception, "TaskScheduler.UnobservedTaskException", isTerminating: false);
        };
    }

    /// <summary>
    /// Blocks until the async send completes, including when called on the UI thread. It does
    /// nothing before the host is built or after it stops.
    /// </summary>
    private static void TrySendCrashReport(Exception exception, string source, bool isTerminating)
    {
        if (_crashReportService is null)
        {
            return;
        }

        _crashReportService.TrySendUnhandledExceptionAsync(exception, source, isTerminating).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Write and WriteLine both append a full timestamped line, so partial Write calls become
    /// separate lines.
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
        // Publishes the log path through the process environment, which child processes inherit.
        Environment.SetEnvironmentVariable("LANNEVIO_LOG_PATH", logFilePath);

        TimestampedTraceListener listener = new TimestampedTraceListener(logFilePath);

        // Clearing first and re-adding a DefaultTraceListener puts the file listener ahead of
        // debugger output.
        Trace.Listeners.Clear();
        Trace.Listeners.Add(listener);
        Trace.Listeners.Add(new DefaultTraceListener());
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
        ArgumentException.ThrowIfNullOrWhiteSpace(tempRoot);

        return Path.Combine(
            tempRoot,
            _startupLogFolderName,
            _startupLogFileName);
    }

    internal static void AppendStartupLogLine(string message, string logFilePath = null)
    {
        // A null path falls back to the default temp location.
        string targetPath = logFilePath ?? GetStartupLogFilePath();
        string directoryPath = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // Local time formatted with the invariant culture, so timestamps look the same under every
        // UI culture.
        string line = $"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}] {message}{Environment.NewLine}";

        // The lock serializes writers inside this process. FileShare.ReadWrite and Delete let the
        // shared Serilog file sink and other processes keep the same file open at the same time.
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

    private static Serilog.Core.Logger CreateSerilogLogger(IConfiguration configuration)
    {
        // This is the same file the trace listener writes to, which is why the sink below uses
        // shared: true.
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
    /// Case-insensitive. Numeric strings also parse. Null or unrecognized text gives the fallback.
    /// </summary>
    private static LogEventLevel ParseSerilogLevel(string configuredLevel, LogEventLevel fallback)
    {
        return Enum.TryParse<LogEventLevel>(configuredLevel, ignoreCase: true, out LogEventLevel parsedLevel)
            ? parsedLevel
            : fallback;
    }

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
            // Hard-coded text is used in case resource lookup or formatting itself failed.
            MessageBox.Show(
                "Uventet feil ved oppstart." + Environment.NewLine + Environment.NewLine + ex.Message,
                "LanneVio",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private static void ShowHelp()
    {
        // Element zero of the command-line arguments is the program path. Only its file name is
        // shown.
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
