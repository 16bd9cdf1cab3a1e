// Stands in for the Recalculator's event that recalculates one receipt request for a background job
// (Platform.ReceiptRequestRecalculator.Contracts.RecalculateRequestByIdEvent).
using MediatR;

namespace Platform.ReceiptRequestRecalculator.Contracts.RecalculateRequestByIdEvent;

public sealed record RecalculateEvent(Guid RequestId, Guid? JobId, string? ApplicationName) : INotification;
