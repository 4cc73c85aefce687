namespace LanneVio.Abstractions
{

    /// <summary>
    /// Values are stored ids and must not be renumbered; they are not bit flags despite 1, 2 and 4
    /// appearing.
    /// </summary>
    public enum EnumAppModules
    {
        None = 0,
        ExportTeamTailor = 1,
        ExportWebCruiter = 2,
        CognitiveAssistant = 4,

        /// <summary>
        /// Licensable AI assisted CV manipulator: generates English LANNEVIO JSON from resume + job ad
        /// after the user confirms no modifications to the primary resume.
        /// </summary>
        AiAssistedCvManipulator = 11,

        // Module names (must match IModule.Name values in LanneVio library modules)
        EuropassCVModule = 7,           // "EuropassCVModule"
        /// <summary>
        /// The enum member name must stay identical to the module's Name string, as shown in the
        /// trailing comments.
        /// </summary>
        LinkedinCVImporterModule = 8,   // "LinkedinCVImporterModule"
        HeuristicAnalyzerModule = 9,    // "HeuristicAnalyzerModule"
        ValidationModule = 10,          // "ValidationModule"
    }
}
