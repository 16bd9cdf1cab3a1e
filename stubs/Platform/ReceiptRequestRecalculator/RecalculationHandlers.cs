// Stands in for the Recalculator receiving RecalculationByIds and RecalculateEvent: each request id goes to the
// RecalculationQueue, and RecalculationByIds answers per id.
using MediatR;
using Platform.ReceiptRequestRecalculator.Contracts;
using Platform.ReceiptRequestRecalculator.Contracts.RecalculateRequestByIdEvent;
using Platform.ReceiptRequestRecalculator.Contracts.RecalculationByIds;

namespace Platform.ReceiptRequestRecalculator;

public sealed class RecalculationByIdsHandler(RecalculationQueue queue)
    : IRequestHandler<Command, IReadOnlyCollection<RecalculationResponse>>
{
    public Task<IReadOnlyCollection<RecalculationResponse>> Handle(Command request, CancellationToken cancellationToken)
    {
        IReadOnlyCollection<RecalculationResponse> responses = request.RequestsIds
            .Select(id => queue.TryEnqueue(id, request.IsRealTime, request.ApplicationName, null) is { } error
                ? new RecalculationResponse(id, false, error)
                : new RecalculationResponse(id, true, null))
            .ToArray();
        return Task.FromResult(responses);
    }
}

public sealed class RecalculateEventHandler(RecalculationQueue queue) : INotificationHandler<RecalculateEvent>
{
    public Task Handle(RecalculateEvent notification, CancellationToken cancellationToken)
    {
        queue.TryEnqueue(notification.RequestId, false, notification.ApplicationName, notification.JobId);
        return Task.CompletedTask;
    }
}
