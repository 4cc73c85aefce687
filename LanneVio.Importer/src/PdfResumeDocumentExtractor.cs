/*
 * Reads a PDF page by page with PdfPig and builds two views of it: trimmed text lines in content
 * order, and positioned words with font size, name and style flags. Both lists keep counting
 * across pages, so their ids and indexes are unique for the whole document. The result is refused
 * when all lines together hold fewer than 40 letters or digits.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace LanneVio.Importer;

internal sealed class PdfResumeDocumentExtractor : IResumeDocumentExtractor
{
    public ExtractedResumeDocument Extract(string filePath, CancellationToken cancellationToken)
    {
        using var document = PdfDocument.Open(filePath);
        var lines = new List<ExtractedResumeLine>();
        var words = new List<ExtractedResumeWord>();
        foreach (var page in document.GetPages())
        {
            // Cancellation is checked once per page, before that page's words and lines are read.
            cancellationToken.ThrowIfCancellationRequested();
            AddWords(words, page);
            // Splitting on both CR and LF with empty entries removed means CRLF leaves no blank
            // lines. Ids are 1-based while the index is 0-based, so the fifth line is block-5 with
            // index 4.
            foreach (var text in ContentOrderTextExtractor.GetText(page, true).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(text => text.Trim())
                .Where(text => !string.IsNullOrWhiteSpace(text)))
                lines.Add(new ExtractedResumeLine(
                    text,
                    false,
                    false,
                    $"document:block-{lines.Count + 1}",
                    lines.Count,
                    page.Number));
        }

        // Only letters and digits count toward the threshold, so spaces and punctuation cannot
        // push a document over it.
        var visibleText = lines.Sum(line => line.Text.Count(char.IsLetterOrDigit));
        if (visibleText < 40)
            throw new ResumeImportException(ResumeImportError.NoReadablePdfText);
        return new ExtractedResumeDocument(ResumeSourceFormat.Pdf, lines) { Words = words };
    }

    private static void AddWords(List<ExtractedResumeWord> result, Page page)
    {
        foreach (var word in NearestNeighbourWordExtractor.Instance.GetWords(page.Letters))
        {
            var letters = word.Letters.ToArray();
            // A word is skipped if it has no letters or its text is blank.
            if (letters.Length == 0 || string.IsNullOrWhiteSpace(word.Text))
                continue;
            // Bold or italic is set when any letter of the word has it.
            result.Add(new ExtractedResumeWord(
                $"document:word-{result.Count + 1}",
                word.Text,
                page.Number,
                result.Count,
                word.BoundingBox.Left,
                word.BoundingBox.Bottom,
                word.BoundingBox.Width,
                word.BoundingBox.Height,
                Median(letters.Select(letter => letter.PointSize)),
                word.FontName,
                letters.Any(letter => letter.FontDetails.IsBold),
                letters.Any(letter => letter.FontDetails.IsItalic)));
        }
    }

    private static double? Median(IEnumerable<double> values)
    {
        // NaN and infinite sizes are dropped first, and with none left the result is null.
        // Example: 10, 14, 11, 12 order to 10, 11, 12, 14, an even count, giving (11 + 12) / 2 =
        // 11.5.
        var ordered = values.Where(value => !double.IsNaN(value) && !double.IsInfinity(value)).Order().ToArray();
        return ordered.Length == 0
            ? null
            : ordered.Length % 2 == 0 ? (ordered[ordered.Length / 2 - 1] + ordered[ordered.Length / 2]) / 2 : ordered[ordered.Length / 2];
    }
}
