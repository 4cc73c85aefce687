/*
 * Binds the crash-report service address and default tenant id.
 */
namespace LanneVio.MyApplication;

public sealed class ProjectHeliosSettings
{
    public string? BaseAddress { get; set; }
    public string? DefaultTenantId { get; set; }
}
