namespace LanneVio.Licensing;

/// <summary>
/// Identifies optional application modules used for licensing checks.
/// </summary>
public enum EnumAppModules
{
    /// <summary>
    /// No module selected.
    /// </summary>
    None = 0,

    /// <summary>
    /// Export module for TeamTailor integration.
    /// </summary>
    ExportTeamTailor = 1,

    /// <summary>
    /// Export module for Webcruiter integration.
    /// </summary>
    ExportWebCruiter = 2,

    /// <summary>
    /// Cognitive assistant module.
    /// </summary>
    CognitiveAssistant = 4,

    /// <summary>
    /// AI-assisted CV manipulation module.
    /// </summary>
    AiAssistedCvManipulator = 11,

    /// <summary>
    /// Europass CV module.
    /// </summary>
    EuropassCVModule = 7,

    /// <summary>
    /// LinkedIn CV importer module.
    /// </summary>
    LinkedinCVImporterModule = 8,

    /// <summary>
    /// Heuristic analyzer module.
    /// </summary>
    HeuristicAnalyzerModule = 9,

    /// <summary>
    /// Validation module.
    /// </summary>
    ValidationModule = 10
}
