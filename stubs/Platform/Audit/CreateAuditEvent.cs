// Stands in for the Audit service's event Platform.Audit.Contracts.CreateAuditEvent.
using MediatR;

namespace Platform.Audit.Contracts;

public record CreateAuditEvent(Guid Id, string Service, string EventType, string Target, string? UserName) : INotification;
