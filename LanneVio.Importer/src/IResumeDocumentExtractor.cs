/*
 * Contract for turning a resume file into extracted lines, with cancellation support.
 */
namespace LanneVio.Importer;

internal interface IResumeDocumentExtractor
{
    ExtractedResumeDocument Extract(string filePath, CancellationToken cancellationToken);
}
