namespace LanneVio.Abstractions;

/// <summary>
/// File name constants for configuration files and data resources.
/// </summary>
public static class Filenames
{
    #region Schema Files

    /// <summary>
    /// JSON Schema file for validating JSON Resume format.
    /// </summary>
    public const string SchemaFilename = "jsonresume-schema.json";

    #endregion


    #region Application-owned files (SettingsDirectory)

    /// <summary>
    /// Paid license file (fixed name in SettingsDirectory).
    /// </summary>
    public const string PaidLicenseFileName = "license.lannevio-license";

    /// <summary>
    /// Trial state file.
    /// </summary>
    public const string TrialStateFileName = "trial.dat";

    /// <summary>
    /// Optional user overrides for shipped configuration.
    /// </summary>
    public const string AppSettingsFileName = "appsettings.json";

    /// <summary>
    /// User preferences, culture, and UI behaviour (SettingsDirectory).
    /// </summary>
    public const string SettingsFileName = "settings.json";

    /// <summary>
    /// NDJSON telemetry ringbuffer.
    /// </summary>
    public const string TelemetryFileName = "telemetry.ndjson";

    /// <summary>
    /// Protected AI API key file.
    /// </summary>
    public const string AiApiKeyFileName = "ai-api-key.dat";

    /// <summary>
    /// Protected GitHub credentials payload.
    /// </summary>
    public const string GitHubCredentialsFileName = "github-credentials.dat";

    /// <summary>
    /// AI prompts / system instructions.
    /// </summary>
    public const string AiPromptsFileName = "ai-prompts.json";

    /// <summary>
    /// Optional per-machine overrides of <see cref="AiPromptsFileName"/>.
    /// </summary>
    public const string AiPromptsOverrideFileName = "ai-prompts.override.json";

    /// <summary>
    /// Local offline text-import knowledge rules shipped with the app baseline.
    /// </summary>
    public const string OfflineResumeImportRulesFileName = "offline-resume-import.json";

    /// <summary>
    /// Optional per-machine overrides of <see cref="OfflineResumeImportRulesFileName"/>.
    /// </summary>
    public const string OfflineResumeImportRulesOverrideFileName = "offline-resume-import.override.json";

    /// <summary>
    /// AI-assisted CV manipulator first-edit instructions and presets.
    /// </summary>
    public const string AiCvManipulatorInstructionPresetsFileName = "ai-assisted-cv-manipulator-instructions.json";

    /// <summary>
    /// Sample resume (English).
    /// </summary>
    public const string SampleResumeFileName_en = "sampleresume_en.json";

    /// <summary>
    /// Sample resume (Norwegian).
    /// </summary>
    public const string SampleResumeFileName_nb_NO = "sampleresume_nb_NO.json";

    /// <summary>
    /// Temporary resume JSON file.
    /// </summary>
    public const string TempJsonFileName = "resume_temp.json";

    /// <summary>
    /// Spec file read by the transformer to map JSON Resume into the intermediate shape.
    /// </summary>
    public const string JsonresumeToCapMappingFileName = "jsonresume-to-cap.yml";
    /// <summary>
    /// Second-stage mapping from the intermediate shape to the Teamtailor output; used after the
    /// file above.
    /// </summary>
    public const string CapToTeamtailorMappingFileName = "cap-to-teamtailor-json.yml";
    /// <summary>
    /// Rule set for the text parser, kept apart from the offline import rules file.
    /// </summary>
    public const string ParserRulesFileName = "parser.rules.json";

    /// <summary>
    /// Discovered module bundles manifest (under ModulesDirectory).
    /// </summary>
    public const string ModulesManifestFileName = "modules.json";

    #endregion

}
