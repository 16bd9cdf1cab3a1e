/*
 * Answers the query by fetching all requests for the receipt from ReceiptRequestsClient, then
 * picking ids in memory.
 */
using MediatR;
using Platform.ReceiptRequests.App.Client;

namespace Campaign.Management.Tracks.GetLastRequestsForReceipt;

public sealed class QueryHandler(ReceiptRequestsClient receiptRequestsClient) : IRequestHandler<Query, IReadOnlyCollection<Guid>>
{
    public async Task<IReadOnlyCollection<Guid>> Handle(Query request, CancellationToken cancellationToken)
    {
        var requests = await receiptRequestsClient.GetByReceiptIdAsync(request.ReceiptId, cancellationToken);
        // Each group has at least one request, so MaxBy returns one; e.g. requests (P1,c1,10:00),
        // (P1,c1,11:00), (P2,c2,10:30) give the ids of the 11:00 and 10:30 ones, in that order.
        return requests
            .GroupBy(r => (r.PublisherId, r.PublisherCustomerId))
            .Select(g => g.MaxBy(r => r.CreatedAt)!)
            .OrderByDescending(r => r.CreatedAt)
            .Select(r => r.Id)
            .ToArray();
    }
}
