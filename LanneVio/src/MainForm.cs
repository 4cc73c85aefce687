/*
 * MainForm is the application's main window. Its constructor pulls its services from the
 * dependency-injection container and validates the configuration. It then builds the menus and the
 * tabs in a fixed order and hooks the Load event. Tab setup calls ApplyLicense, which re-applies
 * the current license to the customize panel, the module tabs and the menu state, and it can run
 * again whenever the license changes. The panels are resolved lazily and kept in fields. Wired
 * flags, or unsubscribe-then-subscribe pairs, ensure that repeated license passes never attach an
 * event handler twice.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Claims;
using LanneVio.Abstractions;
using LanneVio.Ai;
using LanneVio.GitHub;
using LanneVio.Licensing;
using LanneVio.MyApplication;
using LanneVio.Platform;
using LanneVio.Updater;
using LanneVio.Validator;
using LanneVio.ViewerHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LanneVio;

public partial class MainForm : Form
{
    /// <summary>
    /// Assigned only by TryInitializeConfig once the settings pass validation, so it stays null
    /// when the constructor exits early.
    /// </summary>
    public AppConfig _config;
    /// <summary>
    /// Set by InitializeTabs to true when the customize panel's right tree already has nodes at
    /// startup.
    /// </summary>
    private bool _fileNotSaved = false;
    /// <summary>
    /// Guards the ExecutionCompleted subscription, because the tab factory that uses it runs on
    /// every ApplyLicense pass.
    /// </summary>
    private bool _aiAssistedCvManipulatorPanelWired = false;
    /// <summary>
    /// Created in the constructor with its Tick handler attached but not started, before
    /// InitializeComponent runs.
    /// </summary>
    public System.Windows.Forms.Timer _statusResetTimer;
    public readonly IAppLogger _logger;
    private readonly ILogger<MainForm>? _msLogger;
    private readonly IServiceProvider _services;
    private readonly JsonValidationHelper _jsonValidationHelper;
    private readonly ModuleCatalog _moduleCatalog;
    private readonly GitHubBrowserService _gitHubBrowserService;
    private readonly GitHubCredentialStore _gitHubCredentialStore;
    private readonly CurrentUserContextHolder _currentUserContextHolder;
    private readonly ClientLicenseMessageService _clientLicenseMessageService;
    private string _viewerDirectory;
    private string _defaultDocumentsPath;
    private const int _licenseTrialDays = 14;
    private const string _viewerFileName = "viewer.html";
    private const string _helpFileName = "usage.html";
    private const string _webRootFolderName = "wwwroot";
    private const string _sampledataFolderName = "sampledata";
    private bool _updateSearchManuallyTriggered = false;
    private bool _customizePanelWired = false;
    private readonly int[] _allowedLevels = new[] { 0, 1, 2 };
    private readonly int[] _allowedLevelsInBasicSection = new[] { 0, 1 };
    private readonly int[] _allowedContextMenuLevels = new[] { 0, 1, 2 };
    private readonly string _applicationHomepage = "https://vendor.example/lannevio/";
    private readonly string _urlReportingIssues = "https://github.com/example-vendor/lannevio_issues/issues/new/choose";
    /// <summary>
    /// Stays empty when the configuration provides no update manifest URL.
    /// </summary>
    private string _updateManifestUrl = string.Empty;
    private ViewerServer? _viewerServer;
    private LanneVio.Modules.Customizer.CustomizePanel? _customizePanel;
    private LanneVio.Modules.AiCvManipulator.AiAssistedCvManipulatorPanel? _aiAssistedCvManipulatorPanel;
    private TabPage? _aiAssistedCvManipulatorTabPage;
    private LanneVio.Modules.Validator.ValidatorPanel? _validationPanel;
    private TabPage? _validationTabPage;
    private bool _validationTabWired = false;
    private bool _validationPanelWired = false;
    private readonly ToolStripMenuItem _customizerToolStripMenuItem = new();
    private readonly ToolStripMenuItem _customizerExitToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiCustomizerToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiCustomizerSourceDataToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiCustomizerSourceOpenToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiCustomizerSourceReadFromGitHubToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiCustomizerSourceViewToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiCustomizerTailoredToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiCustomizerTailoredSaveToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiCustomizerTailoredViewToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiCustomizerJobAdOpenToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiCustomizerJobAdReadFromUrlToolStripMenuItem = new();
    private readonly ToolStripSeparator _aiCustomizerExtractSeparator = new();
    private readonly ToolStripSeparator _aiCustomizerExitSeparator = new();
    private readonly ToolStripMenuItem _aiCustomizerExtractToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiCustomizerExitToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiAssistedCvManipulatorToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiAssistedCvManipulatorOpenToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiAssistedCvManipulatorReadFromGitHubToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiAssistedCvManipulatorExecuteToolStripMenuItem = new();
    private readonly ToolStripMenuItem _aiAssistedCvManipulatorExitToolStripMenuItem = new();
    private readonly ToolStripMenuItem _customizeViewerStyleToolStripMenuItem = new();
    private readonly ToolStripMenuItem _validationExitToolStripMenuItem = new();
    private readonly ToolStripMenuItem _customizerReadFromGitHubToolStripMenuItem = new();
    private readonly ToolStripMenuItem _multiUserToolStripMenuItem = new();
    private readonly ToolStripMenuItem _multiUserCreateResumeToolStripMenuItem = new();
    private readonly ToolStripMenuItem _multiUserOpenResumeToolStripMenuItem = new();
    private readonly ToolStripMenuItem _multiUserSaveResumeToolStripMenuItem = new();
    private readonly ToolStripMenuItem _administrationToolStripMenuItem = new();
    private readonly ToolStripMenuItem _userAdministrationToolStripMenuItem = new();
    private readonly ToolStripStatusLabel _activeResumeStatusLabel = new();
    private readonly ToolStripStatusLabel _multiUserStatusLabel = new();
    private string? _pendingLeftJson;
    private string? _pendingLeftPath;
    private bool _pendingLeftIsValid = false;
    private PendingLeftSource _pendingLeftSource = PendingLeftSource.None;
    private string? _leftSourcePath;
    private DateTime? _leftSourceLastWriteUtc;
    private long? _leftSourceLength;
    private long? _activeResumeDocumentId;
    private int? _activeResumeRevision;
    private int? _activeResumeOwnerUserId;
    private string? _activeResumeOwnerDisplayName;
    private string? _activeResumeDocumentDisplayName;
    private bool _activeResumeRequiresReload;
    private bool _selectCustomizeAfterLoad = false;
    private System.Windows.Forms.Timer _postLoadTabSelectTimer;
    private bool _postLoadTabSelectWired = false;
    private readonly ToolStripSeparator _moduleMenuSeparator1 = new();
    private readonly ToolStripSeparator _moduleMenuSeparator2 = new();
    private readonly ToolStripSeparator _moduleMenuSeparator3 = new();
    private readonly ToolStripSeparator _moduleMenuSeparator4 = new();
    private readonly ToolStripSeparator _moduleMenuSeparator5 = new();
    /// <summary>
    /// Replaced on each ApplyLicense call, which rejects null before touching any UI.
    /// </summary>
    private ILicenseContext _license;
    private readonly ILicenseManager _licenseManager;

    private LanneVio.Modules.Cognitive.CognitivePanel? _cognitivePanel;
    private int _validationAiRequestId = 0;
    private LanneVio.Modules.Validator.ValidatorTarget _lastValidationTarget = LanneVio.Modules.Validator.ValidatorTarget.Right;
    private EventHandler? _validationTabChangeHandler;
    private readonly ResumeFileWorkflow _resumeFileWorkflow = new();
    private readonly ResumeFormatHandlers _resumeFormatHandlers = new();
    private static readonly System.Text.Json.JsonSerializerOptions _jsonEditorSerializerOptions = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private System.Threading.CancellationTokenSource? _fileOperationCancellation;

    /// <summary>
    /// Designer-style controls; the constructor calls InitializeComponent before any menu or tab
    /// setup touches them.
    /// </summary>
    private System.ComponentModel.IContainer components;
    private MenuStrip menuStrip1;
    private ToolStripMenuItem toolStripMenuItem1;
    private ToolStripMenuItem exitToolStripMenuItem;
    private ToolStripSeparator toolStripSeparator1;
    private ToolStripMenuItem collapseToolStripMenuItem;
    private ToolStripMenuItem toolStripMenuItem4;
    private ToolStripMenuItem toolStripMenuItem6;
    private ToolStripMenuItem settingsToolStripMenuItem;
    private ToolStripMenuItem toolStripMenuItem8;
    private ToolStripMenuItem toolStripMenuItem2;
    private ToolStripMenuItem toolStripMenuItem3;
    private ToolStripMenuItem removeToolStripMenuItem;
    private ToolStripMenuItem toolStripMenuItem9;
    private ToolStripMenuItem openToolStripMenuItem;
    private ToolStripMenuItem visToolStripMenuItem1;
    private ToolStripMenuItem hjelpToolStripMenuItem;
    private ToolStripMenuItem omToolStripMenuItem;
    private ToolStripSeparator toolStripMenuItem11;
    private StatusStrip statusStrip1;
    private ToolStripStatusLabel GeneralStatusLabel;
    private ToolTip toolTip1;
    private ToolStripMenuItem viewerToolStripMenuItem;
    private ToolStripSeparator toolStripMenuItem13;
    private ToolStripMenuItem visIViewerToolStripMenuItem;
    private ToolStripSeparator toolStripMenuItem15;
    private ToolStripMenuItem usageToolStripMenuItem;
    private ToolStripSeparator toolStripMenuItem10;
    private ToolStripMenuItem seEtterNyVersjonToolStripMenuItem;
    private TabControl tabControl1;
    private TabPage tabPage1;
    private TabPage tabPage2;
    private TabPage tabPage3;
    private TabPage tabPage4;
    private TabPage tabPage5;
    private ToolStripMenuItem rapportereFeilToolStripMenuItem;
    private ToolStripSeparator toolStripMenuItem16;
    private ToolStripMenuItem visINettleserToolStripMenuItem;
    private ToolStripMenuItem åpneHjemmesideToolStripMenuItem;
    private ToolStripSeparator toolStripMenuItem5;
    private ToolStripSeparator toolStripMenuItem7;
    private ToolStripMenuItem lisensToolStripMenuItem;
    private ToolStripMenuItem installerLisensToolStripMenuItem;
    private ToolStripSeparator toolStripMenuItem12;
    private ToolStripMenuItem validationToolStripMenuItem;
    private ToolStripMenuItem validationRunMenuItem;
    private ToolStripMenuItem validationEditMenuItem;
    private ToolStripMenuItem validationEditSelectedMenuItem;
    private ToolStripMenuItem validationCopyMenuItem;
    private ToolStripSeparator validationSeparator2;
    private ToolStripMenuItem validationSaveMenuItem;
    private ToolStripMenuItem validationSaveAsMenuItem;

    public MainForm(
        AppConfig config,
        IAppLogger legacyLogger,
        ILogger<MainForm>? logger,
        IServiceProvider? services,
        ILicenseContext license,
        ILicenseManager licenseManager)
    {
        // The form refuses to exist without a service provider, because every module service below
        // is resolved from it.
        _services = services ?? throw new ArgumentNullException(
            nameof(services),
            "MainForm must be constructed via DI. Provide an IServiceProvider when creating MainForm.");

        // The legacy logger is mandatory, while the ILogger<MainForm> may be null.
        _logger = legacyLogger ?? throw new ArgumentNullException(nameof(legacyLogger));
        _msLogger = logger;
        // GetRequiredService throws if a type is not registered, so a missing registration fails
        // construction here rather than later in a handler.
        _jsonValidationHelper = _services.GetRequiredService<JsonValidationHelper>();
        _gitHubBrowserService = _services.GetRequiredService<GitHubBrowserService>();
        _gitHubCredentialStore = _services.GetRequiredService<GitHubCredentialStore>();
        _currentUserContextHolder = _services.GetRequiredService<CurrentUserContextHolder>();
        _clientLicenseMessageService = _services.GetRequiredService<ClientLicenseMessageService>();
        _statusResetTimer = CreateStatusTimer();
        _license = license;
        _licenseManager = licenseManager;
        _moduleCatalog = ModuleCatalog.LoadFromAppBase();

        // InitializeComponent must run first, because the failure paths in TryInitializeConfig
        // already report through the status bar.
        InitializeComponent();
        if (!TryInitializeConfig(config))
        {
            // On invalid configuration all menu, tab and license setup is skipped and Load is
            // never hooked, leaving only the designer layout.
            return;
        }
        // The menu builders run before the tabs are initialized, so the license pass inside
        // InitializeTabs finds the menu items it updates.
        RemoveResumeMenu();
        EnsureSettingsMenuPlacement();
        EnsureViewerStyleMenu();
        EnsureValidationMenuPlacement();
        EnsureCustomizerMenu();
        EnsureAICustomizerMenu();
        EnsureAiAssistedCvManipulatorMenu();
        EnsureUserAdministrationTopMenu();
        EnsureMultiUserCustomizerMenu();
        EnsureMultiUserStatusIndicator();
        UpdateMultiUserStatusIndicator();
        // The active resume context is set before the tabs exist, so the panels see the current
        // user when they are created.
        SetActiveResumeContextToCurrentUser();
        // This call also runs ApplyLicense, so the module tabs and the license-dependent menu
        // state are produced here.
        InitializeTabs();
        ApplyLocalization();
        UpdateGitHubMenuState();
        // Attached last, so the asynchronous load handler only runs on a fully built form.
        this.Load += MainForm_LoadAsync;
        this.Focus();
    }

    /// <summary>
    /// Builds the status reset timer with the default interval; the code that starts it and sets
    /// its interval is not in this method.
    /// </summary>
    private System.Windows.Forms.Timer CreateStatusTimer()
    {
        var timer = new System.Windows.Forms.Timer();
        timer.Tick += OnStatusResetTimerTick;
        return timer;
    }

    /// <summary>
    /// Re-applies a license context to the whole UI. Null is rejected before any state changes. The
    /// window title is rebuilt from a localized format whose single placeholder receives the
    /// license type display. The derived UI refreshes then follow in sequence.
    /// </summary>
    private void ApplyLicense(ILicenseContext context)
    {
        _license = context ?? throw new ArgumentNullException(nameof(context));
        // The current caption is passed to Localizer.Get together with the key, and the resulting
        // format receives the license type as argument 0.
        Text = string.Format(
            CultureInfo.CurrentCulture,
            LanneVio.Shared.Localizer.Get("Title_MainWindowFormat", Text),
            _license.LicenseTypeDisplay);
        // The panel is updated first, then the module tabs, so the left/right derived UI and the
        // menu state refresh against the new tab set.
        ApplyLicenseToCustomizePanel();
        ApplyLicenseToModuleTabs();
        UpdateLeftSideDerivedUi();
        UpdateRightSideDerivedUi();
        UpdateMultiUserMenuState();
        UpdateMultiUserStatusIndicator();
        ApplyRoleBasedAccessState();
        UpdateCustomizerAiMenuState();
        UpdateModuleMenuVisibility();
        UpdateGitHubMenuState();
    }

    /// <summary>
    /// Pushes the trial flag into the customize panel, and returns without effect if the panel has
    /// not been created yet.
    /// </summary>
    private void ApplyLicenseToCustomizePanel()
    {
        if (_customizePanel is null)
        {
            return;
        }

        _customizePanel.IsTrialMode = _license.IsTrial;
        // The cap of 3 level-1 nodes is written on every call, and only IsTrial decides whether
        // the panel applies it.
        _customizePanel.MaxLevel1NodesInTrial = 3;
    }

    /// <summary>
    /// Rebuilds the module tab set for the current license. The validation tab is ensured first.
    /// The cognitive and AI manipulator tabs go through SetupTabPage with factory lambdas. The
    /// obsolete tabs are then removed, and the order and the View menu are refreshed.
    /// </summary>
    private void ApplyLicenseToModuleTabs()
    {
        EnsureValidationTab();

        SetupTabPage(LanneVio.Abstractions.EnumAppModules.CognitiveAssistant, tabPage2, () =>
        {
            // The cognitive panel is resolved from the container once and reused on later license
            // passes.
            if (_cognitivePanel is null)
            {
                _cognitivePanel = _services.GetRequiredService<LanneVio.Modules.Cognitive.CognitivePanel>();
            }

            _cognitivePanel.Dock = DockStyle.Fill;
            // Each handler is removed before it is added. Removing a handler that was never
            // attached does nothing, so repeated passes leave exactly one subscription.
            _cognitivePanel.LoadCvFromGithubRequested -= CognitivePanel_LoadCvFromGithubRequested;
            _cognitivePanel.LoadCvFromGithubRequested += CognitivePanel_LoadCvFromGithubRequested;
            _cognitivePanel.LoadJobDescriptionRequested -= CognitivePanel_LoadJobDescriptionRequested;
            _cognitivePanel.LoadJobDescriptionRequested += CognitivePanel_LoadJobDescriptionRequested;
            _cognitivePanel.LoadJobDescriptionFromUrlRequested -= CognitivePanel_LoadJobDescriptionFromUrlRequested;
            _cognitivePanel.LoadJobDescriptionFromUrlRequested += CognitivePanel_LoadJobDescriptionFromUrlRequested;
            _cognitivePanel.ResumeLoaded -= CognitivePanel_ResumeLoaded;
            _cognitivePanel.ResumeLoaded += CognitivePanel_ResumeLoaded;
            _cognitivePanel.JobDescriptionLoaded -= CognitivePanel_JobDescriptionLoaded;
            _cognitivePanel.JobDescriptionLoaded += CognitivePanel_JobDescriptionLoaded;
            _cognitivePanel.AnalysisCompleted -= CognitivePanel_AnalysisCompleted;
            _cognitivePanel.AnalysisCompleted += CognitivePanel_AnalysisCompleted;
            _cognitivePanel.AddToCustomCvRequested -= CognitivePanel_AddToCustomCvRequested;
            _cognitivePanel.AddToCustomCvRequested += CognitivePanel_AddToCustomCvRequested;
            // GitHub reading is enabled from the credentials present at the moment the tab is set
            // up.
            _cognitivePanel.SetGitHubReadEnabled(HasGitHubCredentials());
            ReplaceTabContent(tabPage2, _cognitivePanel);
            // The menu is attached only after the panel sits inside tabPage2, so it binds to the
            // page that now hosts it.
            _cognitivePanel.AttachMenu(menuStrip1, tabControl1, tabPage2);
        }, null, false, IsAiFeatureVisible());
        // The tab page is created lazily here, and the null check below guards the AI tab setup in
        // case it is still absent.
        EnsureAiAssistedCvManipulatorTab();
        if (_aiAssistedCvManipulatorTabPage is not null)
        {
            SetupTabPage(LanneVio.Abstractions.EnumAppModules.AiAssistedCvManipulator, _aiAssistedCvManipulatorTabPage, () =>
            {
                if (_aiAssistedCvManipulatorPanel is null)
                {
                    _aiAssistedCvManipulatorPanel = _services.GetRequiredService<LanneVio.Modules.AiCvManipulator.AiAssistedCvManipulatorPanel>();
                }

                _aiAssistedCvManipulatorPanel.Dock = DockStyle.Fill;
                // Uses a flag instead of the unsubscribe/subscribe pair, so the completion handler
                // is attached once for the form's lifetime.
                if (!_aiAssistedCvManipulatorPanelWired)
                {
                    _aiAssistedCvManipulatorPanel.ExecutionCompleted += AiAssistedCvManipulatorPanel_ExecutionCompleted;
                    _aiAssistedCvManipulatorPanelWired = true;
                }

                ReplaceTabContent(_aiAssistedCvManipulatorTabPage, _aiAssistedCvManipulatorPanel);
            }, null, true, IsAiFeatureVisible());
        }
        // tabPage3 and tabPage4 are emptied and detached on every license pass, whatever the
        // license type.
        RemoveModuleTab(tabPage3);
        RemoveModuleTab(tabPage4);
        // tabPage5 is touched only when it is still in the tab control; if it was already removed,
        // its controls stay as they are.
        if (tabControl1.TabPages.Contains(tabPage5))
        {
            tabPage5.Controls.Clear();
            tabControl1.TabPages.Remove(tabPage5);
        }
        // Runs after every add and remove above, so the final order reflects the tabs that remain.
        EnsurePreferredTabOrder();
        UpdateViewMenuModules();
    }

    /// <summary>
    /// Makes a control the only child of a tab page. Controls.Clear detaches the previous children
    /// without disposing them. The control is removed from any earlier parent so it is hosted in a
    /// single place. ResumeLayout sits in finally, so a failing Add cannot leave the page's layout
    /// suspended.
    /// </summary>
    private static void ReplaceTabContent(TabPage page, Control control)
    {
        page.SuspendLayout();
        try
        {
            page.Controls.Clear();
            control.Parent?.Controls.Remove(control);
            page.Controls.Add(control);
        }
        finally
        {
            page.ResumeLayout(performLayout: true);
        }
    }

    /// <summary>
    /// Clears the page's controls even when the page is not in the tab control, then detaches it if
    /// it is.
    /// </summary>
    private void RemoveModuleTab(TabPage page)
    {
        page.Controls.Clear();
        if (tabControl1.TabPages.Contains(page))
        {
            tabControl1.TabPages.Remove(page);
        }
    }

    /// <summary>
    /// Maps a license load result to a localized message. Missing license or trial-state paths fall
    /// back to a localized unknown-path text. TrialExpired formats only the message, with no path.
    /// Unlisted statuses include the status name itself, for example "{Status}: {Message}".
    /// </summary>
    private static string BuildLicenseLoadErrorMessage(LicenseLoadResult load)
    {
        var paidPath = load.PaidLicensePath ?? LanneVio.Shared.Localizer.Get("Msg_UnknownPath");
        var trialPath = load.TrialStatePath ?? LanneVio.Shared.Localizer.Get("Msg_UnknownPath");

        return load.Status switch
        {
            LicenseStatus.PaidInvalid => string.Format(
                CultureInfo.CurrentCulture,
                LanneVio.Shared.Localizer.Get("Msg_LicensePaidInvalid"),
                load.Message,
                paidPath),
            LicenseStatus.PaidCallHomeRejected => string.Format(
                CultureInfo.CurrentCulture,
                LanneVio.Shared.Localizer.Get("Msg_LicenseCallHomeRejected"),
                load.Message,
                paidPath),
            LicenseStatus.PaidCallHomeUnavailable => string.Format(
                CultureInfo.CurrentCulture,
                LanneVio.Shared.Localizer.Get("Msg_LicenseCallHomeUnavailable"),
                load.Message,
                paidPath),
            LicenseStatus.TrialExpired => string.Format(
                CultureInfo.CurrentCulture,
                LanneVio.Shared.Localizer.Get("Msg_LicenseTrialExpired"),
                load.Message),
            LicenseStatus.TrialCorrupt => string.Format(
                CultureInfo.CurrentCulture,
                LanneVio.Shared.Localizer.Get("Msg_LicenseTrialCorrupt"),
                load.Message,
                trialPath),
            _ => string.Format(
                CultureInfo.CurrentCulture,
                LanneVio.Shared.Localizer.Get("Msg_LicenseLoadFailed"),
                load.Status,
                load.Message)
        };
    }

    /// <summary>
    /// Shows the failure as a modal error dialog owned by this form, with a single OK button.
    /// </summary>
    private void ShowLicenseLoadError(LicenseLoadResult load)
    {
        MessageBox.Show(
            this,
            BuildLicenseLoadErrorMessage(load),
            LanneVio.Shared.Localizer.Get("Caption_LicenseDialog"),
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    /// <summary>
    /// Validates the configuration before anything else uses it. A null config or null Settings
    /// shows a dialog and a status message and returns false. A missing Outputfile only sets the
    /// status and returns false. Only a successful pass stores the config, reads the manifest URL
    /// and prepares the documents folder.
    /// </summary>
    private bool TryInitializeConfig(AppConfig config)
    {
        if (config?.Settings == null)
        {
            MessageBox.Show(LanneVio.Shared.Localizer.Get("Msg_ConfigLoadError_Text"), LanneVio.Shared.Localizer.Get("Caption_Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetGeneralStatus(LanneVio.Shared.Localizer.Get("Msg_ConfigLoadError_Text"), ToastType.Error);
            return false;
        }

        if (config.Settings.Outputfile == null)
        {
            SetGeneralStatus(LanneVio.Shared.Localizer.Get("Msg_OutputFileNotConfigured_Text"), ToastType.Error);
            return false;
        }

        _config = config;
        _updateManifestUrl = config.Settings.UpdateManifestUrl ?? string.Empty;
        SetupDocumentFolderAndSampleJson();
        return true;
    }

    /// <summary>
    /// Ensures the user's documents subfolder exists and seeds it with a sample resume in the UI
    /// language. Failures are logged and reported in the status bar but do not stop startup.
    /// </summary>
    private void SetupDocumentFolderAndSampleJson()
    {
        _defaultDocumentsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Example Vendor", "lannevio");
        try
        {
            // CreateDirectory does nothing if the folder already exists. If it fails, execution
            // continues and the copy below is attempted anyway.
            Directory.CreateDirectory(_defaultDocumentsPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not create default documents directory '{Path}': {Err}", _defaultDocumentsPath, ex.Message);
            SetGeneralStatus(string.Format(LanneVio.Shared.Localizer.Get("Msg_CouldNotCreateFolder"), _defaultDocumentsPath), ToastType.Alert);
        }

        // Only the two-letter code is checked: a culture such as nn-NO gives "nn" and selects the
        // Norwegian sample, while sv-SE gives "sv" and falls back to English.
        var culture = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
        var sampleFileName =
            culture.Equals("nb", StringComparison.OrdinalIgnoreCase) ||
            culture.Equals("nn", StringComparison.OrdinalIgnoreCase) ||
            culture.Equals("no", StringComparison.OrdinalIgnoreCase)
                ? Filenames.SampleResumeFileName_nb_NO
                : Filenames.SampleResumeFileName_en;

        var samplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _sampledataFolderName, sampleFileName);
        var destPath = Path.Combine(_defaultDocumentsPath, sampleFileName);

        // The copy happens only when no file exists at the destination, so a sample the user has
        // edited is never replaced; a missing source file is caught below.
        if (!File.Exists(destPath))
        {
            try
            {
                File.Copy(samplePath, destPath);
                _logger.LogInformation("Copied sample resume to '{Path}'", destPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Could not copy sample resume to '{Path}': {Err}", destPath, ex.Message);
                SetGeneralStatus(string.Format(LanneVio.Shared.Localizer.Get("Msg_CouldNotCopySample"), destPath), ToastType.Alert);
            }
        }
    }

    /// <summary>
    /// Puts the customize panel on the first tab, records whether there is unsaved right-side
    /// content, then runs the full license pass that builds the module tabs and hooks the post-load
    /// tab selection.
    /// </summary>
    private void InitializeTabs()
    {
        // Ensures the first tab is present before it is filled, in case it was removed from the
        // tab control.
        if (!tabControl1.TabPages.Contains(tabPage1))
        {
            tabControl1.TabPages.Add(tabPage1);
        }

        EnsureCustomizePanel();

        // Layout is suspended while the panel is swapped in, and resumed in finally so an
        // exception cannot leave the page frozen.
        tabPage1.SuspendLayout();
        try
        {
            tabPage1.Controls.Clear();
            tabPage1.Controls.Add(_customizePanel);
            // The current tab text is passed to Localizer.Get together with the key.
            tabPage1.Text = LanneVio.Shared.Localizer.Get("Tab_CustomizeResume", tabPage1.Text);
        }
        finally
        {
            tabPage1.ResumeLayout(performLayout: true);
        }

        if (_customizePanel is not null)
        {
            // Treats any nodes already in the right tree as unsaved work; without a panel the flag
            // keeps its initial false.
            _fileNotSaved = _customizePanel.RightTree.Nodes.Count > 0;
        }

        UpdateRightSideDerivedUi();
        // Re-applies the license the form already holds, which builds the module tabs only after
        // the customize tab is in place.
        ApplyLicense(_license);
        EnsurePostLoadTabSelectionHook();
        UpdateViewMenuModules();
    }

    /// <summary>
    /// Creates the AI manipulator tab page once and keeps it for reuse; it is not added to the tab
    /// control here.
    /// </summary>
    private void EnsureAiAssistedCvManipulatorTab()
    {
        if (_aiAssistedCvManipulatorTabPage is null)
        {
            _aiAssistedCvManipulatorTabPage = new TabPage
            {
                Name = "tabPageAiAssistedCvManipulator",
                UseVisualStyleBackColor = true,
                Text = LanneVio.Shared.Localizer.Get("Tab_AiCvManipulator")
            };
        }
    }

}
