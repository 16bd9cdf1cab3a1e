/*
 * Soft-deletes one customer's tracks in a campaign for a publisher, optionally within an UpdatedAt
 * window, along with their receipts and receipt items. Each track is stamped, announced through
 * the mediator and saved on its own. One failure therefore leaves earlier tracks deleted while
 * later ones are still processed. The result reports how many tracks matched and how many were
 * saved.
 */
using MediatR;
using Campaign.Management.Tracks.SendTrackUpdated;
using Campaign.Storage;
using Core.Contracts.Http;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Campaign.Management.Campaigns.CustomerTracks.Deletion;

[UsedImplicitly]
public sealed class CustomerTracksDeleter
{
    private readonly CampaignDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly ILogger<CustomerTracksDeleter> _logger;

    public CustomerTracksDeleter(CampaignDbContext dbContext, ILogger<CustomerTracksDeleter> logger, IMediator mediator)
    {
        _dbContext = dbContext;
        _logger = logger;
        _mediator = mediator;
    }

    public async Task<TotalAndAffectedCountDto> TryDeleteAll(
        Guid campaignId,
        Guid publisherId,
        string customerId,
        DateTime? updatedAtFrom = null,
        DateTime? updatedAtTo = null)
    {
        // Receipts and receipt items are loaded so they can be stamped below.
        var tracksQuery = _dbContext.Tracks.NotDeleted().Where(t =>
                t.CampaignId == campaignId &&
                t.PublisherId == publisherId &&
                t.PublisherCustomerId == customerId)
            .Include(t => t.TrackReceipts)
            .Include(t => t.TrackReceiptItems)
            .Include(t => t.Campaign)
            .Include(t => t.CampaignMechanics)
            .AsQueryable();

        // Both bounds are inclusive; either may be omitted, leaving that side open.
        if (updatedAtFrom.HasValue)
            tracksQuery = tracksQuery.Where(t => t.UpdatedAt >= updatedAtFrom);

        if (updatedAtTo.HasValue)
            tracksQuery = tracksQuery.Where(t => t.UpdatedAt <= updatedAtTo);

        var tracks = await tracksQuery.ToListAsync();

        // One timestamp is shared by every track, receipt and item in this run.
        var utcNow = DateTime.UtcNow;
        uint affectedCount = 0;

        foreach (var track in tracks)
        {
            try {
                track.DeletedAt = track.UpdatedAt = utcNow;

                track.TrackReceipts.ForAll(tr =>
                {
                    tr.UpdatedAt = utcNow;
                    tr.DeletedAt = utcNow;
                });

                track.TrackReceiptItems.ForAll(tri =>
                {
                    tri.UpdatedAt = utcNow;
                    tri.DeletedAt = utcNow;
                });

                // The command is sent before saving, so it sees the track already marked deleted;
                // if it throws, nothing for this track is saved.
                await _mediator.Send(new Tracks.SendTrackUpdated.Command(track));
                await _dbContext.SaveChangesAsync();
                // Counts only tracks whose save finished; failed ones still count toward the
                // total.
                affectedCount++;
            }
            catch (Exception ex)
            {
                // The failed track's changes are dropped, so the next save neither stores nor retries them.
                foreach (var entry in _dbContext.ChangeTracker.Entries().Where(e => e.State != EntityState.Unchanged).ToList())
                    entry.State = EntityState.Detached;
                _logger.LogError(ex, "Failed to delete customer track, skipping.");
            }
        }

        // Example: 5 matched tracks with one failing save give TotalCount 5 and AffectedCount 4.
        return new TotalAndAffectedCountDto { TotalCount = (uint)tracks.Count, AffectedCount = affectedCount };
    }
}
