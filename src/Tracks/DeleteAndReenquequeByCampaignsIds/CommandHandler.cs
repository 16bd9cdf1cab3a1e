/*
 * Turns campaign, publisher and customer filters into the receipt ids linked to their non-deleted
 * tracks, then hands those ids to the DeleteAndReenqueueByReceiptsIds command through MediatR.
 * Each stage that finds nothing returns early with zero counts.
 */
using Campaign.Management.Tracks.DeleteAndReenqueueByReceiptsIds;
using Campaign.Storage;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Tracks.DeleteAndReenquequeByCampaignsIds;

public class CommandHandler : IRequestHandler<Command, Response>
{
    private readonly IMediator _mediator;
    private readonly CampaignDbContext _dbContext;

    public CommandHandler(
        IMediator mediator,
        CampaignDbContext dbContext)
    {
        _mediator = mediator;
        _dbContext = dbContext;
    }

    public async Task<Response> Handle(Command request, CancellationToken ct)
    {
        // The default response reports the number of filter entries, with zero receipts, zero
        // affected and no locked ids; every early exit returns it.
        var response = new Response(request.DeletingData.Count, 0, 0, new List<Guid>());
        if (!request.DeletingData.Any())
            return response;

        var allTracksIds = new List<Guid>();

        foreach (var deletingData in request.DeletingData)
        {
            // One query runs per filter entry, and a track must match all three ids.
            var tracksIds = await _dbContext
                .Tracks.AsNoTracking()
                .NotDeleted()
                .Where(track => deletingData.PublisherId == track.PublisherId
                                && deletingData.CustomerId == track.PublisherCustomerId
                                && deletingData.CampaignId == track.CampaignId)
                .Select(track => track.Id)
                .ToListAsync(ct);

            allTracksIds.AddRange(tracksIds);
        }

        if (allTracksIds.Count == 0)
            return response;

        // Receipts can be linked through receipt rows or receipt item rows, so both tables are
        // read with the same track filter.
        var receiptsIdsFromTrackReceipts = await _dbContext
            .TrackReceipts.AsNoTracking()
            .NotDeleted()
            .Where(tr => allTracksIds.Contains(tr.TrackId))
            .Select(tr => tr.ReceiptId)
            .Distinct()
            .ToListAsync(ct);

        var receiptsIdsFromTrackReceiptItems = await _dbContext
            .TrackReceiptItems.AsNoTracking()
            .NotDeleted()
            .Where(tr => allTracksIds.Contains(tr.TrackId))
            .Select(tr => tr.ReceiptId)
            .Distinct()
            .ToListAsync(ct);

        // This takes the union of both sources: for example, {A, B} and {B, C} give three receipt
        // ids.
        var receiptsIds = receiptsIdsFromTrackReceipts.Concat(receiptsIdsFromTrackReceiptItems).Distinct().ToList();

        if (receiptsIds.Count == 0)
            return response;

        // CancellationToken.None keeps the caller's token from cancelling the delegated work.
        var recalculateResponse = await _mediator.Send(new DeleteAndReenqueueByReceiptsIds.Command(receiptsIds), CancellationToken.None);

        return new Response(request.DeletingData.Count, receiptsIds.Count, recalculateResponse.AffectedCount, recalculateResponse.LockedReceiptsIds);
    }
}
