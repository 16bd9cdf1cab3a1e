// Stands in for the Receipt Requests service's client (Platform.ReceiptRequests.App.Client): the requests made for
// each receipt, in memory. Filled from the configuration section "ReceiptRequests" (a list of
// { Id, ReceiptId, PublisherId, PublisherCustomerId, CreatedAt }) and, in tests, through DI (Requests).
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;

namespace Platform.ReceiptRequests.App.Client;

public sealed class ReceiptRequestsClient(IConfiguration configuration)
{
    public ConcurrentBag<ReceiptRequestDto> Requests { get; } =
        new(configuration.GetSection("ReceiptRequests").Get<List<ReceiptRequestDto>>() ?? []);

    public Task<IReadOnlyCollection<ReceiptRequestDto>> GetByReceiptIdAsync(Guid receiptId, CancellationToken cancellationToken)
    {
        return Task.FromResult<IReadOnlyCollection<ReceiptRequestDto>>(Requests.Where(r => r.ReceiptId == receiptId).ToArray());
    }
}
