// Stand-in for ProjectHelios.Contracts, the crash-report contract of the maker's Project Helios
// client SDK, which cannot be had here. It holds the members CrashReportService sets.
namespace ProjectHelios.Contracts;

/// <summary>
/// One crash report as it is posted to the crash-report server.
/// </summary>
public sealed class CrashReportRequest
{
    public string ApplicationId { get; set; } = string.Empty;
    public string? TenantId { get; set; }
    public string? InstallationId { get; set; }
    public string StackTrace { get; set; } = string.Empty;
    public string ExceptionType { get; set; } = string.Empty;
    public string ExceptionMessage { get; set; } = string.Empty;
    public string? ApplicationVersion { get; set; }
    public string RuntimeIdentifier { get; set; } = string.Empty;
    public DateTime CrashTime { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
}
