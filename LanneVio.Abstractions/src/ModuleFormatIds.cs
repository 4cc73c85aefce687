namespace LanneVio.Abstractions;

/// <summary>
/// String constants for source format IDs (matching <see cref="IResumeImportHandler"/>)
/// and target format IDs (matching <see cref="IResumeExportHandler"/>).
/// </summary>
public static class ModuleFormatIds
{
    /// <summary>
    /// Import ids match the source's fileType value; europass-cv equals
    /// ConstantStrings.fileTypeEuropassCV and must stay in step with it.
    /// </summary>
    public const string JsonResume = "jsonresume";
    public const string EuropassCv = "europass-cv";
    public const string LinkedinCv = "linkedin-cv";
    public const string PdfResume = "pdf-resume";
    public const string WordResume = "word-resume";

    // Exported target formats
    public const string TeamTailor = "teamtailor";
    /// <summary>
    /// The lower-case export id, unlike the capitalised display constant constWebcruiter.
    /// </summary>
    public const string Webcruiter = "webcruiter";
}
