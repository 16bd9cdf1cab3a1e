/*
 * Runs a background job that reads receipt ids from a Cloud Storage file, sends a per-receipt
 * command through MediatR and publishes recalculation events for the receipts it returns. Job
 * status moves through published events: start while the job is pending, progress every 50
 * successes, then done or failed. Locked receipts are collected and attached to the job as JSON
 * items.
 */
using System.Net;
using System.Text;
using Campaign.Management.GoogleCloudStorage;
using Campaign.Management.Tracks.DeleteByReceiptsId;
using Core.Extensions;
using Google;
using MediatR;
using Newtonsoft.Json;
using Platform.BackgroundJobs.App.Client;
using Platform.BackgroundJobs.Contracts;
using Platform.ReceiptRequestRecalculator.Contracts.RecalculateRequestByIdEvent;

namespace Campaign.Management.Tracks.DeleteAndReenqueueByGcsFile.Job;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly IMediator _mediator;
    private readonly IGoogleStorage _storage;
    private readonly JobsClient _jobsClient;

    public CommandHandler(IMediator mediator, IGoogleStorage storage, JobsClient jobsClient)
    {
        _mediator = mediator;
        _storage = storage;
        _jobsClient = jobsClient;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Only a pending job gets a start event; other statuses go straight to processing.
        var job = await _jobsClient.GetByIdAsync(request.JobId, cancellationToken);
        if (job.Status == JobStatusOfJobs.Pending)
            await _mediator.Publish(JobUpdatedEvent.Start(request.JobId), CancellationToken.None);

        var receiptsIds = await GetReceiptsIds(request.FileUrl);

        // An empty result covers a missing file, an empty one and a file with no parseable ids.
        if (receiptsIds.Count == 0)
        {
            await _mediator.Publish(JobUpdatedEvent.Failed(request.JobId, "All requests failed"), CancellationToken.None);
            return;
        }
        // The limit is checked before any receipt is processed, so an oversized file changes
        // nothing.
        if (receiptsIds.Count > 50000)
        {
            await _mediator.Publish(JobUpdatedEvent.Failed(request.JobId, "More then 50000 receipts"), CancellationToken.None);
            return;
        }

        var requestsSucceed = 0;
        var lockedReceiptsIds = new List<Guid>();
        foreach (var receiptId in receiptsIds)
        {
            // The delete command and the follow-up query take the caller's token, while every
            // publish passes CancellationToken.None.
            var response = await _mediator.Send(new DeleteByReceiptsId.Command(receiptId), cancellationToken);

            if (response.IsLocked)
            {
                lockedReceiptsIds.Add(receiptId);
                continue;
            }

            foreach (var receiptIdToReenqueue in response.ReceiptsIdsToReenqueue)
            {
                // Each returned receipt may yield several request ids, and each one gets its own
                // recalculation event tagged with the job id.
                var requestIdsToRecalculate = await _mediator.Send(new GetLastRequestsForReceipt.Query(receiptIdToReenqueue), cancellationToken);
                foreach (var requestId in requestIdsToRecalculate)
                {
                    await _mediator.Publish(new RecalculateEvent(requestId, request.JobId, null), CancellationToken.None);
                }
            }

            requestsSucceed++;
            // With 120 successes, progress goes out at 50 and 100, and the final count of 120 is
            // sent after the loop.
            if (requestsSucceed % 50 == 0)
                await _mediator.Publish(JobUpdatedEvent.UpdateFragments(request.JobId, (ulong)requestsSucceed), CancellationToken.None);
        }

        if (lockedReceiptsIds.Count > 0)
        {
            // Locked ids are grouped with Batch(1000), and each group becomes one JSON array job
            // item named FailedIds.
            foreach (var lockedReceiptGuids in lockedReceiptsIds.Batch(1000))
            {
                var lockedReceiptsIdsString = JsonConvert.SerializeObject(lockedReceiptGuids);
                await _mediator.Publish(new JobItemCreateEvent(request.JobId, "FailedIds", lockedReceiptsIdsString), CancellationToken.None);
            }
        }

        // If every receipt was locked, the job fails even though the locked ids were already
        // attached.
        if (requestsSucceed == 0)
            await _mediator.Publish(JobUpdatedEvent.Failed(request.JobId, "All requests failed"), CancellationToken.None);
        else
        {
            await _mediator.Publish(JobUpdatedEvent.UpdateFragments(request.JobId, (ulong)requestsSucceed), CancellationToken.None);
            await _mediator.Publish(JobUpdatedEvent.Done(request.JobId), CancellationToken.None);
        }
    }

    /// <summary>
    /// The catch also covers the download, because GetAllLines opens the object only when the await
    /// foreach pulls its first line.
    /// </summary>
    private async Task<ICollection<Guid>> GetReceiptsIds(string fileUrl)
    {
        try
        {
            var receiptsToDelete = new List<Guid>(100);

            await foreach (var eachLine in GetAllLines(fileUrl))
            {
                var parts = eachLine.Split(';');
                // Only the first semicolon-separated field counts; lines without a valid GUID are
                // skipped and duplicates are kept.
                if (parts.Length >= 1 && Guid.TryParse(parts[0], out var id))
                    receiptsToDelete.Add(id);
            }

            return receiptsToDelete;
        }
        catch (GoogleApiException exc) when (exc.HttpStatusCode == HttpStatusCode.NotFound)
        {
            // A missing object yields an empty list, which the job reports as failed.
            return Array.Empty<Guid>();
        }
    }

    private async IAsyncEnumerable<string> GetAllLines(string fileUrl)
    {
        var fileUrlParser = new GcsFileUrlParser(fileUrl);
        var parserResult = fileUrlParser.GetParserResult();
        using var stream = await _storage.DownloadObjectAsync(parserResult.BucketName, parserResult.FileName, CancellationToken.None);
        using var streamReader = new StreamReader(stream, Encoding.UTF8);
        while (await streamReader.ReadLineAsync() is { } line) yield return line;
    }
}
