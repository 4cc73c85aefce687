using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace LanneVio.Abstractions;

/// <summary>
/// Exports a JSON Resume document to a specific output format (e.g., Teamtailor, WebCruiter).
/// </summary>
/// <remarks>
/// Handler registers a unique format identifier which DI uses internally to route export requests.
/// </remarks>
public interface IResumeExportHandler
{
    /// <summary>Unique identifier for this export format (e.g., "teamtailor", "webcruiter").</summary>
    string FormatId { get; }

    /// <summary>Export JSON Resume document to target format.</summary>
    /// <param name="resumeJson">Source JSON Resume as JSON string.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Output text in the target format.</returns>
    Task<string> ExportAsync(string resumeJson, CancellationToken ct = default);
}

/// <summary>
/// Imports external files (JSON, ZIP archives) into LanneVio's internal JSON Resume format.
/// </summary>
/// <remarks>
/// Handler registers a unique format identifier matching the source's fileType value.
/// </remarks>
public interface IResumeImportHandler
{
    /// <summary>Unique identifier matching fileType value in source JSON (e.g., "europass-cv", "linkedin-cv").</summary>
    string FormatId { get; }

    /// <summary>Import and transform an external file to LanneVio's internal JSON Resume format.</summary>
    /// <param name="filePath">Full path to source file.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>LanneVio JSON string.</returns>
    Task<string> ImportAsync(string filePath, CancellationToken ct = default);
}

/// <summary>
/// Evaluates the knowledge/mapping transformation spec (e.g. jsonresume-to-cap.yml) against a source JSON Resume.
/// Engine-specific: each external system's transform spec is evaluated by the engine that defines that spec.
/// </summary>
public interface ITransformer
{
    /// <summary>Convert a source resume into the target framework shape using a spec file.</summary>
    Task<JsonNode> TransformAsync(JsonNode input, MappingSpec mapping, CancellationToken ct = default);
}

/// <summary>
/// Evaluates the DSL transform expression applied within the transform spec.
/// </summary>
public interface IExprEngine
{
    /// <summary>Evaluate a DSL expression (third arg is an optional context JSON node).</summary>
    JsonNode Eval(string expr, JsonNode root, JsonNode? ctx = null);
}

/// <summary>
/// Optional: imports can report fields that could not be mapped to the canonical model
/// so the UI can notify the user.
/// </summary>
public interface ITraceableResumeImportHandler : IResumeImportHandler
{
    /// <summary>
    /// Like ImportAsync, but also returns the fields that could not be mapped, so the caller can
    /// show them to the user.
    /// </summary>
    Task<ResumeImportResult> ImportWithDiagnosticsAsync(string filePath, CancellationToken cancellationToken = default);
}

/// <summary>
/// Optional: import handlers that support approving a detected structure profile after preview.
/// </summary>
public interface IConfirmableResumeImportHandler : ITraceableResumeImportHandler, IResumeImportHandler
{
    /// <summary>
    /// Called after the user has previewed the import; the result tells whether the detected
    /// structure profile was accepted.
    /// </summary>
    Task<bool> ApproveStructureProfileAsync(ResumeStructureProfileApproval approval, CancellationToken cancellationToken = default);
}
