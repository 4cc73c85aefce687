/*
 * Holds the lines extracted from a resume, with their source format and an optional list of
 * separately extracted words.
 */
using System.Collections.Generic;

namespace LanneVio.Importer;

internal sealed record ExtractedResumeDocument(
    ResumeSourceFormat SourceFormat,
    IReadOnlyList<ExtractedResumeLine> Lines)
{
    /// <summary>
    /// Lets callers omit the format, which is then recorded as Unknown.
    /// </summary>
    public ExtractedResumeDocument(IReadOnlyList<ExtractedResumeLine> lines)
        : this(ResumeSourceFormat.Unknown, lines)
    {
    }

    /// <summary>
    /// Defaults to an empty array when no initializer sets it.
    /// </summary>
    public IReadOnlyList<ExtractedResumeWord> Words { get; init; } = System.Array.Empty<ExtractedResumeWord>();
}
