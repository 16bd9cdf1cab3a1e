/*
 * Reads one customer's tracks for a single campaign and publisher from the campaign database,
 * without change tracking. It turns each track into a CustomerTrack that lists its receipts, the
 * requests that created them and their cashback rewards. Enumerate and Count build the same filter
 * through GetQueryable plus the same optional UpdatedAt bounds, so Count matches the number of
 * tracks Enumerate yields without paging. Enumerate streams tracks one by one and builds each
 * result in memory from the included TrackReceipts and TrackReceiptItems rows.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Campaign.Storage;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Campaigns.CustomerTracks.Retrieval;

public sealed class CustomerTracksRetriever
{
    private readonly CampaignDbContext _dbContext;

    public CustomerTracksRetriever(CampaignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async IAsyncEnumerable<CustomerTrack> Enumerate(Guid campaignId, Guid publisherId, string customerId,
        bool? isDeleted = null,
        uint? page = null, uint? pageCount = null,
        DateTime? updatedAtFrom = null, DateTime? updatedAtTo = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        IQueryable<Track> tracksQueryable = GetQueryable(campaignId, publisherId, customerId, isDeleted);
        // Both UpdatedAt bounds are inclusive and each may be given alone, so from and to set to
        // the same instant still match a track updated exactly then.
        if (updatedAtFrom.HasValue)
            tracksQueryable = tracksQueryable.Where(t => t.UpdatedAt >= updatedAtFrom);
        if (updatedAtTo.HasValue)
            tracksQueryable = tracksQueryable.Where(t => t.UpdatedAt <= updatedAtTo);
        // Paging applies only when both values are given, and page is zero-based: page 2 with
        // pageCount 10 skips 20 tracks, in creation order, and takes 10.
        if (page.HasValue && pageCount.HasValue)
            tracksQueryable = tracksQueryable.OrderBy(t => t.CreatedAt).ThenBy(t => t.Id).Skip((int)(page.Value * pageCount.Value)).Take((int)pageCount.Value);

        IAsyncEnumerable<Track> tracks = tracksQueryable.AsAsyncEnumerable();

        await foreach (var track in tracks.WithCancellation(ct))
        {
            // Receipt ids come from both whole-receipt rows and per-item rows and are
            // deduplicated, so a receipt rewarded both ways appears once, in first-seen order with
            // whole-receipt rows ahead of item rows.
            var receiptIds = track.TrackReceipts.Select(tr => tr.ReceiptId)
                .Concat(track.TrackReceiptItems.Select(tri => tri.ReceiptId))
                .Distinct()
                .ToImmutableArray();

            // Pairs are deduplicated before grouping, so a request seen on a receipt row and on
            // its item rows counts once. Null request ids are dropped after grouping, so a receipt
            // whose rows carry none still gets an entry holding an empty array.
            var requests = track.TrackReceipts.Select(tr =>
                    (ReceiptId: tr.ReceiptId, CreatedByRequestId: tr.CreatedByRequestId))
                .Concat(track.TrackReceiptItems.Select(tri =>
                    (ReceiptId: tri.ReceiptId, CreatedByRequestId: tri.CreatedByRequestId)))
                .Distinct()
                .GroupBy(r => r.ReceiptId).ToImmutableDictionary(r => r.Key,
                    r => r.Select(z => z.CreatedByRequestId).Where(z => z.HasValue).Select(z => z!.Value)
                        .ToImmutableArray());

            // For receipt R with one TrackReceipts row (cashback 5) and two item rows at positions
            // 0 and 3, Rewards.Receipt takes cashback 5 from that row and Positions holds two
            // entries. If R had only item rows, Receipt would be null. When several TrackReceipts
            // rows share R, only the first is used.
            yield return new CustomerTrack
            {
                Id = track.Id,
                CreatedAt = track.CreatedAt,
                UpdatedAt = track.UpdatedAt,
                DeletedAt = track.DeletedAt,

                IsActive = track.IsActive,
                TotalCashback = track.TotalCashback,
                Receipts = receiptIds.Select(r => new CustomerTrackReceipt
                {
                    Id = r,
                    Requests = requests.ContainsKey(r) ? requests[r].Select(rr => new CustomerTrackReceiptRequest { Id = rr }).ToArray() : null,
                    Rewards = new CustomerTrackReceiptRewards
                    {
                        Receipt = track.TrackReceipts.Any(tr => tr.ReceiptId == r)
                            ? Select(track.TrackReceipts.First(tr => tr.ReceiptId == r), tr => new CustomerTrackReceiptRewardReceipt
                            {
                                Currency = tr.Currency,
                                Cashback = tr.Cashback
                            })
                            : null,
                        Positions = track.TrackReceiptItems.Any(tri => tri.ReceiptId == r)
                            ? track.TrackReceiptItems.Where(tri => tri.ReceiptId == r).Select(tri =>
                                new CustomerTrackReceiptRewardPosition
                                {
                                    Index = tri.Position,
                                    Currency = tri.Currency,
                                    Cashback = tri.Cashback
                                }).ToArray()
                            : null,
                    }
                }).ToArray()
            };
        }
    }

    /// <summary>
    /// Count applies the same filter and date bounds as Enumerate but no paging, and converts the
    /// int from CountAsync to uint.
    /// </summary>
    public async Task<uint> Count(Guid campaignId, Guid publisherId, string customerId, bool? isDeleted = null,
        DateTime? updatedAtFrom = null, DateTime? updatedAtTo = null,
        CancellationToken ct = default)
    {
        IQueryable<Track> tracksQueryable = GetQueryable(campaignId, publisherId, customerId, isDeleted);
        if (updatedAtFrom.HasValue)
            tracksQueryable = tracksQueryable.Where(t => t.UpdatedAt >= updatedAtFrom);
        if (updatedAtTo.HasValue)
            tracksQueryable = tracksQueryable.Where(t => t.UpdatedAt <= updatedAtTo);

        return (uint)await tracksQueryable.CountAsync(ct);
    }

    /// <summary>
    /// When isDeleted is true, only tracks with DeletedAt set are kept. When it is false or null,
    /// the NotDeleted filter applies instead, so deleted tracks are returned only on request. The
    /// includes load the rows that Enumerate reads.
    /// </summary>
    private IQueryable<Track> GetQueryable(Guid campaignId, Guid publisherId, string customerId, bool? isDeleted = null)
    {
        IQueryable<Track> tracksQueryable = _dbContext.Tracks
            .AsNoTracking()
            .Include(t => t.TrackReceipts)
            .Include(t => t.TrackReceiptItems)
            .Where(t => t.CampaignId == campaignId && t.PublisherId == publisherId &&
                        t.PublisherCustomerId == customerId)
            .AsQueryable();
        tracksQueryable = isDeleted.HasValue
            ? isDeleted.Value
                ? tracksQueryable.Where(t => t.DeletedAt != null)
                : tracksQueryable.NotDeleted()
            : tracksQueryable.NotDeleted();
        return tracksQueryable;
    }

    /// <summary>
    /// Applies converter to a single value, so the object initializer in Enumerate can project one
    /// TrackReceipts row inline inside a conditional expression.
    /// </summary>
    private static T2 Select<T1, T2>(T1 @object, Func<T1, T2> converter) => converter(@object);
}
