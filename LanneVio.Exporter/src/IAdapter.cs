using System.Text.Json.Nodes;

namespace LanneVio.Exporter
{
    /// <summary>
    /// An exporter adapter transforms the ResumeNode tree payload
    /// into a specific output format.
    /// </summary>
    public interface IAdapter
    {
        /// <summary>Identifier of the target format.</summary>
        string TargetId { get; }

        /// <summary>
        /// Implementations turn the payload into their target format; the token lets callers cancel
        /// a long export.
        /// </summary>
        Task<ExportResult> ExportAsync(
            JsonNode payload,
            ExportOptions options,
            CancellationToken ct = default);
    }
}
