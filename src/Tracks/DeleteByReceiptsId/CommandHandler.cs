/*
 * Soft-deletes every track linked to a receipt, through either a receipt link or a receipt-item
 * link. It does so only when neither that receipt nor any other receipt those tracks reference is
 * locked. Tracks are loaded with both link collections, stamped deleted together with their links,
 * and saved in one call, after which an update notification is sent for each track. The response
 * reports the lock state, the deleted track ids and every receipt the tracks touched.
 */
using Campaign.Storage;
using Campaign.Management.Tracks.SendTrackUpdatedById;
using Core.Extensions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Storage.EntityFrameworkCore;
using Platform.ReceiptPipeline.Locking;

namespace Campaign.Management.Tracks.DeleteByReceiptsId;

public sealed class CommandHandler(IMediator mediator, CampaignDbContext campaignDbContext, IDocumentLocker documentLocker)
    : IRequestHandler<Command, Response>
{
    private readonly IMediator _mediator = mediator;
    private readonly CampaignDbContext _campaignDbContext = campaignDbContext;
    private readonly IDocumentLocker _documentLocker = documentLocker;

    public async Task<Response> Handle(Command request, CancellationToken cancellationToken)
    {
        // Checking the requested receipt first avoids the database queries when it is locked, and
        // nothing is modified.
        var isLocked = await _documentLocker.IsDocumentLocked(request.ReceiptId);
        if (isLocked) return new Response(true, [], []);

        var tracks = (await GetTracksByReceiptId(request.ReceiptId)).ToArray();
        if (tracks.Length == 0) return new Response(false, [], []);
        
        // Gathers every receipt referenced by the tracks' receipt and receipt-item links, without
        // duplicates. These receipts are lock-checked below and returned for re-enqueueing.
        var receiptsIds = tracks
            .SelectMany(track => track.TrackReceipts.Select(trackReceipt => trackReceipt.ReceiptId)
            .Concat(track.TrackReceiptItems.Select(trackReceiptItem => trackReceiptItem.ReceiptId)))
            .Distinct()
            .ToImmutableArray();

        // A single locked receipt aborts the whole deletion before any entity changes, so no track
        // is partly deleted.
        foreach (var receiptId in receiptsIds)
        {
            isLocked = await _documentLocker.IsDocumentLocked(receiptId);
            if (isLocked) return new Response(true, [], []);
        }

        // One shared timestamp gives each track and its links identical UpdatedAt and DeletedAt
        // values.
        var now = DateTime.UtcNow;
        foreach (var track in tracks)
        {
            track.UpdatedAt = now;
            track.DeletedAt = now;
            track.TrackReceipts?.ForAll(tr =>
            {
                tr.UpdatedAt = now;
                tr.DeletedAt = now;
            });
            track.TrackReceiptItems?.ForAll(tri =>
            {
                tri.UpdatedAt = now;
                tri.DeletedAt = now;
            });
        }
        
        // Changes are saved before the notifications go out, so each SendTrackUpdatedById call
        // runs after the deletion is persisted.
        await _campaignDbContext.SaveChangesAsync(cancellationToken);
        foreach (var deletedTrack in tracks)
        {
            await _mediator.Send(new SendTrackUpdatedById.Command(deletedTrack.Id));
        }
        
        return new Response(
            IsLocked : false,
            DeletedTracksIds: tracks.Select(x => x.Id).ToImmutableArray(),
            ReceiptsIdsToReenqueue: receiptsIds);
    }

    /// <summary>
    /// Finds non-deleted links to the receipt in both link tables and returns their tracks, each
    /// loaded with all of its receipt and receipt-item links.
    /// </summary>
    private async Task<IEnumerable<Track>> GetTracksByReceiptId(Guid receiptId)
    {
        var receiptTracks = await _campaignDbContext.TrackReceipts
            .NotDeleted()
            .Include(tr => tr.Track).ThenInclude(tr => tr.TrackReceipts)
            .Include(tr => tr.Track).ThenInclude(tr => tr.TrackReceiptItems)
            .Where(tr => tr.ReceiptId == receiptId)
            .Select(tr => tr.Track)
            .ToArrayAsync();
        
        var receiptItemTracks = await _campaignDbContext.TrackReceiptItems
            .NotDeleted()
            .Include(tr => tr.Track).ThenInclude(tr => tr.TrackReceipts)
            .Include(tr => tr.Track).ThenInclude(tr => tr.TrackReceiptItems)
            .Where(tri => tri.ReceiptId == receiptId)
            .Select(tri => tri.Track)
            .ToArrayAsync();
        
        // A track can be reached through both tables or through several links, so the merged list
        // goes through Distinct with TrackIdEqualityComparer.
        return receiptTracks.Concat(receiptItemTracks).Distinct(new TrackIdEqualityComparer());
    }
}
