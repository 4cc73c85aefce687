/*
 * Holds one audit event row: an id, an event type that defaults to empty, actor and target
 * identifiers, free-form details and a UTC creation time.
 */
namespace LanneVio.Persistence;

public sealed class AuditLogRecord
{
    public long Id { get; set; }

    public string EventType { get; set; } = string.Empty;

    public string ActorIdentityProvider { get; set; }

    public string ActorIdentityKey { get; set; }

    public string TargetType { get; set; }

    public string TargetKey { get; set; }

    public string Details { get; set; }

    public DateTime CreatedUtc { get; set; }
}
