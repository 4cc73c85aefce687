/*
 * Enums shared by the resume importer: error kinds, resume sections, source file formats and the
 * block types of extracted text.
 */
using LanneVio.Models;

namespace LanneVio.Importer;

public enum ResumeImportError
{
    NoReadablePdfText,
    NoSupportedResumeData
}

internal enum ResumeSection
{
    Basics,
    Summary,
    Work,
    Education,
    Skills,
    Languages,
    Certificates,
    Projects
}

internal enum ResumeSourceFormat
{
    Unknown,
    Docx,
    Pdf
}

internal enum ExtractedResumeBlockType
{
    Paragraph,
    TableRow
}
