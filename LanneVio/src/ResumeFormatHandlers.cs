using LanneVio.Abstractions;
using LanneVio.Exporter;
using LanneVio.Importer;
using static LanneVio.Importer.Import;

namespace LanneVio;

/// <summary>
/// The import and export handlers the main window reads and writes CV files with, by format.
/// </summary>
internal sealed class ResumeFormatHandlers
{
    private readonly IResumeExportHandler[] _exportHandlers =
    [
        new JsonResumeExportHandler(),
        new TeamTailorExportHandler()
    ];

    // Kept for the window's lifetime: they remember the structure profiles the user approves.
    private readonly OfflineResumeImportHandler _pdfImportHandler = new(ModuleFormatIds.PdfResume);
    private readonly OfflineResumeImportHandler _wordImportHandler = new(ModuleFormatIds.WordResume);

    public IResumeImportHandler GetImportHandler(ImportFormat format) => format switch
    {
        ImportFormat.EuropassCv => new EuropassImportHandler(),
        ImportFormat.LinkedinCV => new LinkedinImportHandler(),
        ImportFormat.PdfResume => _pdfImportHandler,
        ImportFormat.WordResume => _wordImportHandler,
        _ => new JsonResumeImportHandler()
    };

    /// <summary>Reads a CV file as JSON Resume text; null when the handler gives nothing.</summary>
    public async Task<string> ReadResumeAsync(string fileName, ImportFormat format, CancellationToken cancellationToken)
    {
        var imported = await ResumeFileWorkflow.ImportAsync(GetImportHandler(format), fileName, cancellationToken);
        return imported?.Json!;
    }

    public IResumeExportHandler? FindExportHandler(string formatId) =>
        _exportHandlers.FirstOrDefault(handler => string.Equals(handler.FormatId, formatId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The import format of a modules.json format id; an unknown id goes by the extension.</summary>
    public static ImportFormat ToImportFormat(string formatId, string filePath) => formatId switch
    {
        ModuleFormatIds.JsonResume => ImportFormat.JsonResume,
        ModuleFormatIds.EuropassCv => ImportFormat.EuropassCv,
        ModuleFormatIds.LinkedinCv => ImportFormat.LinkedinCV,
        ModuleFormatIds.PdfResume => ImportFormat.PdfResume,
        ModuleFormatIds.WordResume => ImportFormat.WordResume,
        _ => DetectFormat(0, filePath)
    };
}
