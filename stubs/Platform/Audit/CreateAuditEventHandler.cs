// Stands in for the Audit service's receiver of CreateAuditEvent: keeps and logs each event.
using MediatR;
using Microsoft.Extensions.Logging;

namespace Platform.Audit.Contracts;

public class CreateAuditEventHandler : INotificationHandler<CreateAuditEvent>
{
    private readonly AuditEvents _auditEvents;
    private readonly ILogger<CreateAuditEventHandler> _logger;

    public CreateAuditEventHandler(AuditEvents auditEvents, ILogger<CreateAuditEventHandler> logger)
    {
        _auditEvents = auditEvents;
        _logger = logger;
    }

    public Task Handle(CreateAuditEvent notification, CancellationToken cancellationToken)
    {
        _auditEvents.Events.Enqueue(notification);
        _logger.LogInformation("Audit {Service}/{EventType} by {UserName}: {Target}", notification.Service,
            notification.EventType, notification.UserName, notification.Target);
        return Task.CompletedTask;
    }
}
