/*
 * Turns an extracted resume document into indented JSON. It classifies the document's lines into
 * sections, segments them into entries and maps fields heuristically without a profile. The
 * heuristic JSON helps build a structure signature that is matched against the configured
 * profiles. If a match is selected, the same lines and segmentation are mapped again with that
 * profile. The final mapping, its field traces and all matches go into a diagnostic result, and
 * Parse returns only its JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanneVio.Importer;

internal sealed class OfflineResumeParser
{
    private readonly OfflineResumeEntrySegmenter _entrySegmenter;
    private readonly OfflineResumeFieldMapper _fieldMapper;
    private readonly OfflineResumeSectionClassifier _sectionClassifier;
    private readonly IReadOnlyList<OfflineResumeStructureProfile> _structureProfiles;

    public OfflineResumeParser(
        OfflineResumeImportConfiguration configuration,
        IReadOnlyList<OfflineResumeStructureProfile>? structureProfiles = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        _sectionClassifier = new OfflineResumeSectionClassifier(configuration);
        _entrySegmenter = new OfflineResumeEntrySegmenter();
        _fieldMapper = new OfflineResumeFieldMapper(configuration);
        // A null profile list becomes empty, so matching has nothing to choose and the heuristic
        // mapping is kept.
        _structureProfiles = structureProfiles ?? [];
    }

    public string Parse(ExtractedResumeDocument document)
    {
        return ParseWithDiagnostics(document).Json;
    }

    public OfflineResumeParseResult ParseWithDiagnostics(ExtractedResumeDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        OfflineResumeSectionClassification classification = _sectionClassifier.Classify(document);
        OfflineResumeEntrySegmentation segmentation = OfflineResumeEntrySegmenter.Segment(classification.Lines);
        OfflineResumeMappingResult heuristicResult = _fieldMapper.MapWithDiagnostics(classification.Lines, segmentation, null);
        // An empty root means no field was recognized, so the document is rejected before any
        // profile matching.
        if (heuristicResult.Root.Count == 0)
        {
            throw new ResumeImportException(ResumeImportError.NoSupportedResumeData);
        }

        string heuristicJson = heuristicResult.Root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
        });
        IReadOnlyList<OfflineResumeProfileMatch> matches = OfflineResumeStructureProfileMatcher.Match(
            OfflineResumeStructureSignatureBuilder.Build(document, classification, heuristicJson),
            _structureProfiles);
        // Only the first match flagged Selected counts; with none, the profile stays null.
        OfflineResumeStructureProfile? selectedProfile = matches.FirstOrDefault(static match => match.Selected)?.Profile;

        OfflineResumeMappingResult result = selectedProfile is null
            ? heuristicResult
            : _fieldMapper.MapWithDiagnostics(classification.Lines, segmentation, selectedProfile);
        // A profile-driven mapping can still come back empty, so the check is repeated.
        if (result.Root.Count == 0)
        {
            throw new ResumeImportException(ResumeImportError.NoSupportedResumeData);
        }

        string finalJson = result.Root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
        });

        return OfflineResumeTraceBuilder.Build(
            document,
            classification.HeadingBlockIds,
            result.FieldTraces,
            finalJson,
            matches);
    }
}
