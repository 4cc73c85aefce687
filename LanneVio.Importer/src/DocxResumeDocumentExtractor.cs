/*
 * Reads a DOCX file read-only and turns the top-level children of its body into an ordered list of
 * resume lines, one line per non-blank paragraph or table row, ignoring any other body element.
 * Extract walks the body in document order and hands paragraphs to AddParagraph and tables to
 * AddTable. Both append to one shared list and use its current count as the new block's order and
 * id, so numbering stays sequential across both kinds. Paragraph lines carry style, list,
 * emphasis, font size and heading-level hints, row lines carry their cells, and hyperlinks in
 * either are resolved through the main part's relationships.
 */
using System.Globalization;
using System.IO;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace LanneVio.Importer;

/// <summary>
/// Extracts ordered text blocks from DOCX documents.
/// </summary>
internal sealed class DocxResumeDocumentExtractor : IResumeDocumentExtractor
{
    /// <inheritdoc />
    public ExtractedResumeDocument Extract(string filePath, CancellationToken cancellationToken)
    {
        using WordprocessingDocument document = WordprocessingDocument.Open(filePath, false);
        // Null-conditional access lets a package with no main part, document or body reach the
        // check below instead of failing here.
        Body? body = document.MainDocumentPart?.Document?.Body;

        if (body == null)
        {
            throw new InvalidDataException("Word document does not contain a document body.");
        }

        List<ExtractedResumeLine> lines = new();

        // Only direct children are visited, so paragraphs inside tables are reached once, through
        // AddTable, and are not emitted twice.
        foreach (OpenXmlElement element in body.ChildElements)
        {
            // Cancellation is checked once per top-level block, not inside a large table.
            cancellationToken.ThrowIfCancellationRequested();

            if (element is DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph)
            {
                AddParagraph(lines, paragraph, document.MainDocumentPart);
            }
            else if (element is Table table)
            {
                AddTable(lines, table, document.MainDocumentPart);
            }
        }

        return new ExtractedResumeDocument(ResumeSourceFormat.Docx, lines);
    }

    private static void AddTable(
        List<ExtractedResumeLine> lines,
        Table table,
        MainDocumentPart? mainPart)
    {
        foreach (TableRow row in table.Elements<TableRow>())
        {
            // The index counts every cell, blank ones included, so each cell keeps its column
            // position even though blank cells are dropped from the joined row text.
            ExtractedResumeCell[] cells = row.Elements<TableCell>().Select((cell, index) =>
            {
                string cellText = string.Join(
                    " ",
                    cell.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
                        .Select(GetText)
                        .Where(text => !string.IsNullOrWhiteSpace(text)));
                List<ExtractedResumeLink> cellLinks = new();
                cellLinks.AddRange(cell.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
                    .SelectMany(paragraph => GetLinks(paragraph, mainPart)));
                return new ExtractedResumeCell(index, cellText, cellLinks);
            }).ToArray();
            ExtractedResumeCell[] contentCells = cells
                .Where(cell => !string.IsNullOrWhiteSpace(cell.Text))
                .ToArray();

            // A row whose cells are all blank is skipped and uses no order number.
            if (contentCells.Length == 0)
            {
                continue;
            }

            // Only non-blank cells are joined, so cells "2019", "" and "Engineer" give "2019 |
            // Engineer", while Cells keeps all three and the column count passed is 3.
            lines.Add(new ExtractedResumeLine(
                string.Join(" | ", contentCells.Select(cell => cell.Text)),
                false,
                false,
                CreateBlockId(lines.Count),
                lines.Count,
                null,
                false,
                null,
                ExtractedResumeBlockType.TableRow,
                cells.Length)
            {
                Cells = cells,
                Links = cells.SelectMany(cell => cell.Links).ToArray()
            });
        }
    }

    private static void AddParagraph(
        List<ExtractedResumeLine> lines,
        DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph,
        MainDocumentPart? mainPart)
    {
        string text = GetText(paragraph);

        // Blank paragraphs are dropped before a block number is assigned, so ids have no gaps.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        string? style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        bool headingStyle = !string.IsNullOrWhiteSpace(style) &&
            (style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) ||
                style.StartsWith("Title", StringComparison.OrdinalIgnoreCase) ||
                style.StartsWith("Overskrift", StringComparison.OrdinalIgnoreCase));
        bool listParagraph = paragraph.ParagraphProperties?.NumberingProperties != null;
        Run[] runs = paragraph.Descendants<Run>().ToArray();
        // Bold and italic are set when any single run has them, not when all runs do.
        bool bold = runs.Any(run => IsEnabled(run.RunProperties?.Bold));
        bool italic = runs.Any(run => IsEnabled(run.RunProperties?.Italic));
        // FontSize values are in half-points, so "24" becomes 12. The first run with a parseable
        // size wins, and the result is null if there is none.
        double? fontSize = runs
            .Select(run => run.RunProperties?.FontSize?.Val?.Value)
            .Select(value => double.TryParse(value, CultureInfo.InvariantCulture, out double points)
                ? points / 2
                : (double?)null)
            .FirstOrDefault(value => value.HasValue);
        int? headingLevel = GetHeadingLevel(paragraph, style);

        lines.Add(new ExtractedResumeLine(
            text,
            headingStyle,
            listParagraph,
            CreateBlockId(lines.Count),
            lines.Count,
            null,
            bold,
            fontSize,
            ExtractedResumeBlockType.Paragraph,
            null,
            headingLevel,
            italic)
        {
            Links = GetLinks(paragraph, mainPart)
        });
    }

    private static int? GetHeadingLevel(DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph, string? style)
    {
        int? outline = paragraph.ParagraphProperties?.OutlineLevel?.Val?.Value;

        // An explicit outline level 0–8 maps to heading level 1–9 and wins over the style name,
        // even for a paragraph whose style is not heading-like.
        if (outline is >= 0 and <= 8)
        {
            return outline + 1;
        }

        if (string.IsNullOrWhiteSpace(style))
        {
            return null;
        }

        int digitsStart = style.Length;

        // Scans back over trailing digits of the style id: "Heading2" leaves digitsStart at 7 and
        // yields 2, while "Heading10" yields 10, which is out of range, so the result is null.
        while (digitsStart > 0 && char.IsDigit(style[digitsStart - 1]))
        {
            digitsStart--;
        }

        return digitsStart < style.Length &&
            int.TryParse(style[digitsStart..], out int level) &&
            level is >= 1 and <= 9
            ? level
            : null;
    }

    private static IReadOnlyList<ExtractedResumeLink> GetLinks(
        DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph,
        MainDocumentPart? mainPart)
    {
        List<ExtractedResumeLink> links = new();
        links.AddRange(paragraph.Descendants<DocumentFormat.OpenXml.Wordprocessing.Hyperlink>()
            .Select(hyperlink =>
            {
                string? relationshipId = hyperlink.Id?.Value;
                // The target comes from the main part's hyperlink relationship with a matching id,
                // and it is null when mainPart or the relationship is missing.
                string? target = string.IsNullOrWhiteSpace(relationshipId) ? null : mainPart?.HyperlinkRelationships
                    .FirstOrDefault(relationship => relationship.Id == relationshipId)?.Uri.ToString();

                // Internal bookmark links without an external target become "#" plus the anchor
                // name.
                if (target == null && !string.IsNullOrWhiteSpace(hyperlink.Anchor?.Value))
                {
                    target = "#" + hyperlink.Anchor.Value;
                }

                // A hyperlink that resolves to no target is dropped.
                return string.IsNullOrWhiteSpace(target)
                    ? null
                    : new ExtractedResumeLink(GetText(hyperlink), target);
            })
            .Where(link => link != null)
            .Select(link => link!));
        return links;
    }

    private static bool IsEnabled(OnOffType? property)
    {
        // An on/off element that is present without a value counts as on, and only an explicit
        // false turns it off.
        return property != null && property.Val?.Value != false;
    }

    private static string CreateBlockId(int order)
    {
        // Order is the zero-based list position, so order 0 gives "document:block-1".
        return $"document:block-{order + 1}";
    }

    private static string GetText(DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph)
    {
        // Text elements are joined with no separator and the result is trimmed. Tab and break
        // elements are not Text, so they add no spacing.
        return string.Concat(paragraph.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(text => text.Text)).Trim();
    }

    private static string GetText(DocumentFormat.OpenXml.Wordprocessing.Hyperlink hyperlink)
    {
        return string.Concat(hyperlink.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(text => text.Text)).Trim();
    }
}
