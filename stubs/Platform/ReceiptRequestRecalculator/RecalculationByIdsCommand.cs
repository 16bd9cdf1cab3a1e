// Stands in for the Recalculator's request to recalculate receipt requests by id
// (Platform.ReceiptRequestRecalculator.Contracts.RecalculationByIds).
using MediatR;

namespace Platform.ReceiptRequestRecalculator.Contracts.RecalculationByIds;

public sealed class Command(IReadOnlyCollection<Guid> requestsIds, bool isRealTime, string? applicationName)
    : IRequest<IReadOnlyCollection<RecalculationResponse>>
{
    public IReadOnlyCollection<Guid> RequestsIds { get; } = requestsIds;
    public bool IsRealTime { get; } = isRealTime;
    public string? ApplicationName { get; } = applicationName;
}
