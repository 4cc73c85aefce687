/*
 * Runs the desktop application's startup from first trace listener to shutdown. Main loads
 * configuration, applies command-line overrides and culture, prepares the database, loads and
 * checks the license, then builds a dependency-injection host and runs MainForm until it closes.
 * The licensing and persistence types are found by assembly-qualified name at run time, so their
 * absence surfaces as InvalidOperationException. State flows forward through local values: one
 * legacy logger and one config object are created first and then registered in the host. The
 * license result is copied into LicenseContextHolder before anything resolves ILicenseContext.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using LanneVio.Abstractions;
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
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace LanneVio;

internal static partial class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // This runs before the outer try, so an exception thrown here is not handled by
        // ShowFatalStartupMessage.
        ConfigureTraceListeners();

        try
        {
            SetupGlobalExceptionHandlers();
            InitializeVersion();
            ApplicationConfiguration.Initialize();
            // A failure to set the DPI mode is swallowed and startup continues in whatever mode is
            // already in effect.
            try
            {
                Application.SetHighDpiMode(HighDpiMode.SystemAware);
            }
            catch
            {
            }

            // The same logger instance is wrapped here for pre-host work and later handed to
            // BuildHost, so both phases write through it.
            var legacyLogger = new SC.Module.Logger.Logger();
            var appLogger = new LegacyLoggerAdapter(legacyLogger);
            var configLoader = new ConfigurationService(appLogger);
            var config = configLoader.Load();
            // These two settings are taken from the configuration as loaded, before
            // CommandLineParser.Parse can change it.
            AiProviders.ApplyConfiguredModels(config.AiProviderModels);
            JsonResumeSchemaSettings.Configure(config.Settings?.JsonResumeSchemaPath);
            var startupTelemetryReporter = new StartupTelemetryReporter(
                config,
                new NdjsonStartupTelemetrySink(config),
                appLogger);
            // Parse may modify config in place; configCorrected reports that, and the two exit
            // flags both lead to the help text.
            var (configCorrected, exitForPrintHelp, exitForInvalidSetting) =
                CommandLineParser.Parse(args, config);

            if (exitForPrintHelp || exitForInvalidSetting)
            {
                ShowHelp();
                return;
            }

            // The configuration file is rewritten only when the parser reports a change.
            if (configCorrected)
            {
                configLoader.Save(config);
            }

            // Culture is applied after command-line parsing, so it reflects any override made
            // there.
            configLoader.ApplyCulture(config);

            try
            {
                // A database failure is logged and shown, and the method returns before any
                // license or host work starts.
                EnsureDatabaseInitialized(config, appLogger);
            }
            catch (Exception dbEx)
            {
                appLogger.LogError(dbEx, "Database initialization failed during startup.");
                MessageBox.Show(
                    ResourceHelper.R("Msg_DatabaseInitializationFailed"),
                    ResourceHelper.R("Caption_ApplicationError"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // CreateLicenseManager throws when the licensing assembly is absent; that exception
            // reaches the outer catch.
            var licenseManager = CreateLicenseManager();
            var licenseLoad = LoadLicenseWithConfiguredCallHome(licenseManager, _defaultTrialDays, config, appLogger);
            startupTelemetryReporter.TrackLicenseCheck(AppVersion, licenseLoad);
            // CheckLicenseLoad fails only when the result carries no license context.
            if (!CheckLicenseLoad(licenseLoad, out var errorMessage))
            {
                MessageBox.Show(
                    errorMessage,
                    ResourceHelper.R("Caption_LicenseDialog"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                // Only these two statuses offer installing a license file; a successful install
                // replaces licenseLoad through ref, and other failure statuses continue after the
                // message.
                if (licenseLoad.Status == LicenseStatus.TrialExpired || licenseLoad.Status == LicenseStatus.PaidInvalid)
                {
                    if (!TryInstallLicensefile(licenseManager, config, appLogger, ref licenseLoad))
                    {
                        return;
                    }
                }

            }

            // The host is built after licensing so the already created license manager can be
            // registered as a singleton.
            var host = BuildHost(args, legacyLogger, config, licenseManager);
            try
            {
                // This must happen before anything resolves ILicenseContext: that singleton
                // factory throws when Context is null and caches the first value it returns.
                var licenseHolder = host.Services.GetRequiredService<LicenseContextHolder>();
                licenseHolder.Context = licenseLoad.Context;
                // The static field holds the service only while the host is alive; the finally
                // block clears it before the host is disposed.
                _crashReportService = host.Services.GetRequiredService<CrashReportService>();

                // Returning here still runs the finally block, which stops and disposes the host.
                if (!TryInitializeMultiUserAccess(licenseLoad.Context, host.Services, out var errorMessageMultiUserAccess))
                {
                    MessageBox.Show(
                        errorMessageMultiUserAccess,
                        ResourceHelper.R("Caption_MultiUserAccess"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                startupTelemetryReporter.TrackAppStarted(AppVersion, licenseLoad);
                // Blocks until the main form closes.
                Application.Run(host.Services.GetRequiredService<MainForm>());
            }
            finally
            {
                // The field is cleared first, then the host is stopped synchronously, then
                // disposed.
                _crashReportService = null;
                host.StopAsync().GetAwaiter().GetResult();
                host.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Catches anything not handled above, such as failures while building the host or
            // loading configuration.
            ShowFatalStartupMessage(ex);
        }
    }

    /// <summary>
    /// A non-null Context means success whatever Status says. Otherwise an empty or whitespace path
    /// is replaced by the localized unknown-path text; for example, PaidInvalid with no
    /// PaidLicensePath formats Msg_LicensePaidInvalid with Message and that text. Statuses without
    /// their own arm get a generic message that includes the status name.
    /// </summary>
    private static bool CheckLicenseLoad(LicenseLoadResult licenseLoad, out string errorMessage)
    {
        if (licenseLoad.Context != null)
        {
            errorMessage = string.Empty;
            return true;
        }

        var unknownPath = ResourceHelper.R("Msg_UnknownPath");
        var paidPath = string.IsNullOrWhiteSpace(licenseLoad.PaidLicensePath) ? unknownPath : licenseLoad.PaidLicensePath;
        var trialPath = string.IsNullOrWhiteSpace(licenseLoad.TrialStatePath) ? unknownPath : licenseLoad.TrialStatePath;

        errorMessage = licenseLoad.Status switch
        {
            LicenseStatus.PaidInvalid => string.Format(
                CultureInfo.CurrentCulture,
                ResourceHelper.R("Msg_LicensePaidInvalid"),
                licenseLoad.Message,
                paidPath),
            LicenseStatus.PaidCallHomeRejected => string.Format(
                CultureInfo.CurrentCulture,
                ResourceHelper.R("Msg_LicenseCallHomeRejected"),
                licenseLoad.Message,
                paidPath),
            LicenseStatus.PaidCallHomeUnavailable => string.Format(
                CultureInfo.CurrentCulture,
                ResourceHelper.R("Msg_LicenseCallHomeUnavailable"),
                licenseLoad.Message,
                paidPath),
            LicenseStatus.TrialExpired => string.Format(
                CultureInfo.CurrentCulture,
                ResourceHelper.R("Msg_LicenseTrialExpired"),
                licenseLoad.Message),
            LicenseStatus.TrialCorrupt => string.Format(
                CultureInfo.CurrentCulture,
                ResourceHelper.R("Msg_LicenseTrialCorrupt"),
                licenseLoad.Message,
                trialPath),
            _ => string.Format(
                CultureInfo.CurrentCulture,
                ResourceHelper.R("Msg_LicenseLoadFailed"),
                licenseLoad.Status,
                licenseLoad.Message)
        };

        return false;
    }

    /// <summary>
    /// With throwOnError false a missing type yields null instead of an exception, which is turned
    /// into a localized error. Activator.CreateInstance needs a public parameterless constructor on
    /// the found type.
    /// </summary>
    internal static ILicenseManager CreateLicenseManager()
    {
        var licenseManagerType = Type.GetType("LanneVio.Licensing.LicenseManager, LanneVio.Licensing", throwOnError: false);
        if (licenseManagerType != null)
        {
            return (ILicenseManager)Activator.CreateInstance(licenseManagerType);
        }

        throw new InvalidOperationException(ResourceHelper.R("Error_LicenseManagerNotFound"));
    }

    /// <summary>
    /// A null Database section means no database is configured, and nothing is done. Otherwise the
    /// static EnsureDatabase method is called by reflection with the config and logger.
    /// </summary>
    internal static void EnsureDatabaseInitialized(AppConfig config, IAppLogger logger)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(logger);

        if (config.Database == null)
        {
            return;
        }

        var bootstrapperType = Type.GetType("LanneVio.Persistence.DatabaseBootstrapper, LanneVio.Persistence", throwOnError: false)
            ?? throw new InvalidOperationException("LanneVio.Persistence.DatabaseBootstrapper could not be loaded.");
        var ensureMethod = bootstrapperType.GetMethod(
            "EnsureDatabase",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            ?? throw new InvalidOperationException("EnsureDatabase method was not found on LanneVio.Persistence.DatabaseBootstrapper.");

        try
        {
            ensureMethod.Invoke(null, [config, logger]);
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Reflection wraps the callee's exception in TargetInvocationException; rethrowing the
            // inner one lets Main log the actual database error.
            throw ex.InnerException;
        }
    }

    /// <summary>
    /// The default builder's logging providers are cleared and replaced by Serilog, which the
    /// container disposes. The five IAiProvider registrations resolve together as an enumerable in
    /// registration order, each forwarding to its typed HttpClient instance. The host's IAppLogger
    /// wraps the same legacy logger plus an ILogger, separate from the adapter Main built.
    /// CrashReportService takes the client SDK through GetService, so it receives null when none is
    /// registered, and reads AppVersion through a delegate at call time.
    /// </summary>
    private static IHost BuildHost(
        string[] args,
        SC.Module.Logger.Logger legacyLogger,
        AppConfig config,
        ILicenseManager licenseManager)
    {
        var hostBuilder = Host.CreateDefaultBuilder(args);
        hostBuilder.ConfigureServices((context, services) =>
        {
            services.AddSingleton(legacyLogger);
            services.AddSingleton(config);
            services.AddSingleton(licenseManager);
            services.AddSingleton<LicenseContextHolder>();
            services.AddSingleton<CurrentUserContextHolder>();
            services.AddSingleton<ILicenseContext>(sp => sp.GetRequiredService<LicenseContextHolder>().Context
                ?? throw new InvalidOperationException(ResourceHelper.R("Error_LicenseContextNotSet")));
            services.AddLogging(logging =>
            {
                logging.ClearProviders();
                logging.AddSerilog(CreateSerilogLogger(context.Configuration), dispose: true);
            });
            services.AddHttpClient();
            RegisterProjectHeliosClientSdk(services, config);
            // A typed client with the API base address from Settings.GitHubApiBaseUrl and a 30-second timeout.
            services.AddHttpClient<GitHubBrowserService>(client =>
            {
                // When the setting or the whole Settings section is missing, the public GitHub API
                // address is used.
                client.BaseAddress = new Uri(config.Settings?.GitHubApiBaseUrl ?? "https://api.github.com/");
                client.Timeout = TimeSpan.FromSeconds(30);
            });
            services.AddSingleton<GitHubCredentialStore>();
            services.AddHttpClient<OpenAiProvider>();
            services.AddHttpClient<AzureOpenAiProvider>();
            services.AddHttpClient<AnthropicProvider>();
            services.AddHttpClient<GeminiProvider>();
            services.AddHttpClient<OllamaProvider>();
            services.AddTransient<IAiProvider>(sp => sp.GetRequiredService<OpenAiProvider>());
            services.AddTransient<IAiProvider>(sp => sp.GetRequiredService<AzureOpenAiProvider>());
            services.AddTransient<IAiProvider>(sp => sp.GetRequiredService<AnthropicProvider>());
            services.AddTransient<IAiProvider>(sp => sp.GetRequiredService<GeminiProvider>());
            services.AddTransient<IAiProvider>(sp => sp.GetRequiredService<OllamaProvider>());
            services.AddTransient<AiProviderFactory>();
            services.AddTransient<IAiRewriteAssistant, MultiProviderRewriteAssistant>();
            services.AddSingleton<IAiPromptService, AiPromptService>();
            services.AddSingleton<IAppLogger>(sp => new LegacyLoggerAdapter(
                legacyLogger,
                sp.GetService<ILogger<LegacyLoggerAdapter>>()));
            services.AddSingleton(sp => new CrashReportService(
                sp.GetService<ProjectHelios.ClientSdk.IProjectHeliosClientSdk>(),
                config,
                sp.GetRequiredService<IAppLogger>(),
                appVersionProvider: () => AppVersion));
            RegisterClientLicenseMessageService(services, config);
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
        });

        return hostBuilder.Build();
    }

    /// <summary>
    /// The type and its exact four-parameter constructor are looked up while services are
    /// registered, so a missing type or signature fails BuildHost rather than the first resolution.
    /// The instance itself is created on first resolution as a singleton, with default call-home
    /// settings when none are configured, null for the HttpClient factory argument and a fixed file
    /// name.
    /// </summary>
    private static void RegisterClientLicenseMessageService(IServiceCollection services, AppConfig config)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(config);

        var serviceType = Type.GetType(
            "LanneVio.Licensing.ClientLicenseMessageService, LanneVio.Licensing",
            throwOnError: false)
                ?? throw new InvalidOperationException("LanneVio.Licensing.ClientLicenseMessageService could not be loaded.");
        var constructor = serviceType.GetConstructor(
            [
                typeof(LicenseCallHomeSettings),
                typeof(IAppLogger),
                typeof(Func<HttpClient>),
                typeof(string)
            ])
                ?? throw new InvalidOperationException("Constructor for LanneVio.Licensing.ClientLicenseMessageService was not found.");

        services.AddSingleton(
            serviceType,
            sp => constructor.Invoke(
            [
                config.LicenseCallHome ?? new LicenseCallHomeSettings(),
                sp.GetRequiredService<IAppLogger>(),
                null,
                "sentinelcore-client-messages.json"
            ]));
    }

}
