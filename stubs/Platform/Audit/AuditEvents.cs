// Stands in for the Audit service's storage of audit events: keeps them in memory.
using System.Collections.Concurrent;

namespace Platform.Audit.Contracts;

public class AuditEvents
{
    public ConcurrentQueue<CreateAuditEvent> Events { get; } = new();
}
