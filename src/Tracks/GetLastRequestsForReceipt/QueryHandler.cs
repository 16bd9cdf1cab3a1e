using MediatR;
using Platform.ReceiptRequests.App.Client;

namespace Campaign.Management.Tracks.GetLastRequestsForReceipt;

public sealed class QueryHandler(ReceiptRequestsClient receiptRequestsClient) : IRequestHandler<Query, IReadOnlyCollection<Guid>>
{
    private readonly ReceiptRequestsClient _receiptRequestsClient = receiptRequestsClient;

    public async Task<IReadOnlyCollection<Guid>> Handle(Query request, CancellationToken cancellationToken)
    {
        var requests = await _receiptRequestsClient.GetByReceiptIdAsync(request.ReceiptId, cancellationToken);
        return requests
            .GroupBy(r => (r.PublisherId, r.PublisherCustomerId))
            .Select(g => g.MaxBy(r => r.CreatedAt)!)
            .OrderByDescending(r => r.CreatedAt)
            .Select(r => r.Id)
            .ToArray();
    }
}
