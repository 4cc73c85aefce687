/*
 * Immutable records describe resume content extracted from a document: positioned, styled words;
 * lines carrying heading, bullet, block-type and font flags; and table cells with hyperlinks.
 * Lines and cells both reference link records.
 */
namespace LanneVio.Importer;

internal sealed record ExtractedResumeLink(
    string Text,
    string Target);

internal sealed record ExtractedResumeCell(
    int ColumnIndex,
    string Text,
    IReadOnlyList<ExtractedResumeLink> Links);

internal sealed record ExtractedResumeWord(
    string Id,
    string Text,
    int Page,
    int ContentOrder,
    double X,
    double Y,
    double Width,
    double Height,
    double? FontSize,
    string FontName,
    bool IsBold,
    bool IsItalic);

/// <summary>
/// Only Text is required; a line built from text alone gets Order -1, no page, and the Paragraph
/// block type.
/// </summary>
internal sealed record ExtractedResumeLine(
    string Text,
    bool IsHeading = false,
    bool IsBullet = false,
    string Id = "",
    int Order = -1,
    int? Page = null,
    bool IsBold = false,
    double? FontSize = null,
    ExtractedResumeBlockType Type = ExtractedResumeBlockType.Paragraph,
    int? ColumnCount = null,
    int? HeadingLevel = null,
    bool IsItalic = false)
{
    /// <summary>
    /// Links and Cells start as empty collections rather than null, and are settable only in
    /// initializers.
    /// </summary>
    public IReadOnlyList<ExtractedResumeLink> Links { get; init; } = [];

    public IReadOnlyList<ExtractedResumeCell> Cells { get; init; } = [];
}
