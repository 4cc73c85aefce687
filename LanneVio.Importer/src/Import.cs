namespace LanneVio.Importer;

/// <summary>
/// The CV importer: reads raw text from disk. Conversion logic for each
/// format lives in a per-format <see cref="LanneVio.Abstractions.IResumeImportHandler"/>.
/// </summary>
public static class Import
{
    /// <summary>The input format a CV file is imported as.</summary>
    public enum ImportFormat
    {
        JsonResume,
        EuropassCv,
        LinkedinCV,
        PdfResume,
        WordResume
    }

    /// <summary>Reads raw text from a file. Import handlers take text only — IO stays a host responsibility.</summary>
    public static string ReadFile(string path)
    {
        return File.ReadAllText(path);
    }

    /// <summary>
    /// The import format for a file by its OpenFileDialog filter index (1 = JSON, 2 = Europass XML,
    /// 5 = LinkedIn CV); for any other index the extension decides.
    /// </summary>
    public static ImportFormat DetectFormat(int filterIndex, string filePath)
    {
        // Filter indexes are 1-based, and 3 and 4 have no fixed format here, so they are decided
        // by the extension.
        if (filterIndex == 1) return ImportFormat.JsonResume;
        if (filterIndex == 2) return ImportFormat.EuropassCv;
        if (filterIndex == 5) return ImportFormat.LinkedinCV;

        // Any other filter index falls back on the extension, and an unknown extension is imported
        // as JSON Resume.
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".json" => ImportFormat.JsonResume,
            ".xml" => ImportFormat.EuropassCv,
            ".pdf" => ImportFormat.PdfResume,
            ".docx" => ImportFormat.WordResume,
            ".zip" => ImportFormat.LinkedinCV,
            _ => ImportFormat.JsonResume
        };
    }
}
