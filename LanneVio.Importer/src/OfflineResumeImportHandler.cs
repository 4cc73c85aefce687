using System.Security.Cryptography;
using System.Text;
using LanneVio.Abstractions;

namespace LanneVio.Importer;

/// <summary>
/// Imports a PDF or Word CV through the offline parser into JSON Resume, with the source blocks and
/// field traces the review dialog shows. An approved structure is kept as a profile for the
/// handler's lifetime and used for later files laid out like it.
/// </summary>
public sealed class OfflineResumeImportHandler : IConfirmableResumeImportHandler
{
    private readonly IResumeDocumentExtractor _extractor;
    private readonly string _rulesPath;
    private readonly string _overridePath;
    private readonly List<OfflineResumeStructureProfile> _profiles = [];
    private readonly Dictionary<string, ExtractedResumeDocument> _documents = new(StringComparer.Ordinal);

    /// <param name="formatId"><see cref="ModuleFormatIds.PdfResume"/> or <see cref="ModuleFormatIds.WordResume"/>.</param>
    /// <param name="rulesDirectory">Folder of offline-resume-import.json and its override file; the application folder when null.</param>
    public OfflineResumeImportHandler(string formatId, string? rulesDirectory = null)
    {
        _extractor = formatId switch
        {
            ModuleFormatIds.PdfResume => new PdfResumeDocumentExtractor(),
            ModuleFormatIds.WordResume => new DocxResumeDocumentExtractor(),
            _ => throw new ArgumentException($"Not an offline import format: {formatId}", nameof(formatId)),
        };
        FormatId = formatId;
        string directory = rulesDirectory ?? AppDomain.CurrentDomain.BaseDirectory;
        _rulesPath = Path.Combine(directory, Filenames.OfflineResumeImportRulesFileName);
        _overridePath = Path.Combine(directory, Filenames.OfflineResumeImportRulesOverrideFileName);
    }

    public string FormatId { get; }

    /// <inheritdoc />
    public async Task<string> ImportAsync(string filePath, CancellationToken ct = default) =>
        (await ImportWithDiagnosticsAsync(filePath, ct).ConfigureAwait(false)).Json;

    /// <summary>
    /// Throws <see cref="ResumeImportException"/> when the file holds no readable text or nothing
    /// the parser can map.
    /// </summary>
    public Task<ResumeImportResult> ImportWithDiagnosticsAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ExtractedResumeDocument document = _extractor.Extract(filePath, cancellationToken);
        OfflineResumeImportConfiguration configuration = OfflineResumeImportRuleLoader.Load(_rulesPath, _overridePath);
        OfflineResumeStructureProfile[] profiles;
        lock (_profiles)
        {
            profiles = [.. _profiles];
        }

        OfflineResumeParseResult result = new OfflineResumeParser(configuration, profiles).ParseWithDiagnostics(document);
        string fingerprint = Fingerprint(BuildSignature(configuration, document, result.Json));
        lock (_profiles)
        {
            _documents[fingerprint] = document;
        }

        return Task.FromResult(new ResumeImportResult(result.Json, new ResumeImportDiagnostics(
            FormatId,
            document.Lines
                .Select((line, index) => new ResumeImportSourceBlock(
                    OfflineResumeTraceBuilder.SourceId(line, index),
                    line.Text,
                    line.Order >= 0 ? line.Order : index,
                    line.Page,
                    line.Type.ToString()))
                .ToArray(),
            result.FieldTraces
                .Select(static trace => new ResumeImportFieldTrace(
                    trace.Target,
                    trace.Value,
                    trace.SourceBlockIds,
                    trace.RuleId,
                    trace.RuleSource,
                    trace.Confidence,
                    trace.StructureProfileId))
                .ToArray(),
            result.UnusedBlockIds,
            result.ProfileMatches
                .Select(static match => new ResumeStructureProfileMatch(
                    match.Profile.ProfileId,
                    match.Profile.Label,
                    match.Similarity,
                    match.Selected))
                .ToArray(),
            fingerprint)));
    }

    /// <summary>
    /// Keeps the structure of the imported file with this fingerprint, read against the approved
    /// JSON, as a profile; false when no file with that fingerprint was imported.
    /// </summary>
    public Task<bool> ApproveStructureProfileAsync(ResumeStructureProfileApproval approval, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(approval);
        cancellationToken.ThrowIfCancellationRequested();
        ExtractedResumeDocument? document;
        lock (_profiles)
        {
            _documents.TryGetValue(approval.SourceFingerprint, out document);
        }
        if (document is null)
        {
            return Task.FromResult(false);
        }

        OfflineResumeStructureSignature signature = BuildSignature(
            OfflineResumeImportRuleLoader.Load(_rulesPath, _overridePath), document, approval.ApprovedJson);
        string profileId = string.IsNullOrWhiteSpace(approval.ProfileId) ? approval.SourceFingerprint : approval.ProfileId;
        lock (_profiles)
        {
            int index = _profiles.FindIndex(profile => profile.ProfileId == profileId);
            OfflineResumeStructureProfile profile = new(
                profileId,
                index < 0 ? 1 : _profiles[index].ProfileVersion + 1,
                approval.Label,
                DateTimeOffset.UtcNow,
                signature);
            if (index < 0)
            {
                _profiles.Add(profile);
            }
            else
            {
                _profiles[index] = profile;
            }
        }

        return Task.FromResult(true);
    }

    private static OfflineResumeStructureSignature BuildSignature(
        OfflineResumeImportConfiguration configuration,
        ExtractedResumeDocument document,
        string json) =>
        OfflineResumeStructureSignatureBuilder.Build(
            document, new OfflineResumeSectionClassifier(configuration).Classify(document), json);

    /// <summary>A hash of the layout only (format, headings, tables, columns, bold headings), not of the content.</summary>
    private static string Fingerprint(OfflineResumeStructureSignature signature)
    {
        string layout = string.Join(
            "\n",
            signature.SourceFormat,
            string.Join("|", signature.SectionHeadings),
            signature.UsesTables,
            signature.ColumnCount,
            signature.HeadingBold);
        using SHA256 sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(layout))).Substring(0, 16).ToLowerInvariant();
    }
}
