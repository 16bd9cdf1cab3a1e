// Stands in for the Recalculator's queue (Platform.ReceiptRequestRecalculator): records and logs every receipt request
// enqueued for recalculation. A request is enqueued only if the Receipt Requests stand-in knows it.
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Platform.ReceiptRequests.App.Client;

namespace Platform.ReceiptRequestRecalculator;

public sealed class RecalculationQueue(ReceiptRequestsClient receiptRequestsClient, ILogger<RecalculationQueue> logger)
{
    public ConcurrentQueue<EnqueuedRecalculation> Enqueued { get; } = new();

    public string? TryEnqueue(Guid requestId, bool isRealTime, string? applicationName, Guid? jobId)
    {
        if (receiptRequestsClient.Requests.All(r => r.Id != requestId))
        {
            logger.LogWarning("Receipt request {RequestId} not found, not recalculated", requestId);
            return "Receipt request not found";
        }

        Enqueued.Enqueue(new EnqueuedRecalculation(requestId, isRealTime, applicationName, jobId));
        logger.LogInformation("Receipt request {RequestId} enqueued for recalculation (real time {IsRealTime}, by {ApplicationName}, job {JobId})",
            requestId, isRealTime, applicationName, jobId);
        return null;
    }
}

public sealed record EnqueuedRecalculation(Guid RequestId, bool IsRealTime, string? ApplicationName, Guid? JobId);
