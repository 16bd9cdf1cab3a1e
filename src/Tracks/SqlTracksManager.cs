/*
 * Reads tracks from the campaign database context without change tracking and maps them to
 * transport objects. Listing builds a filtered query from optional request fields, then sorts,
 * pages and maps it; lookup by id uses the same includes and deleted-row filter. Receipts for a
 * track are gathered from both receipt links and receipt-item links, deduplicated, ordered newest
 * first and paged in memory. Each receipt on the page is then fetched through the mediator.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Campaign.Management.Tracks.Models;
using Campaign.Storage;
using Core.Contracts.Http;
using Core.Contracts.Receipt;
using Core.Serialization;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Receipts.Contracts.Universal.GetById;
using Platform.Receipts.Primitives.Documents;
using Receipt = Core.Contracts.Receipt.Receipt;

namespace Campaign.Management.Tracks;

public class SqlTracksManager : ITracksManager
{
    private readonly IMediator _mediator;
    private readonly CampaignDbContext _campaignDbContext;
    private readonly IJsonObjectConverter<Receipt> _receiptObjectConverter;

    public SqlTracksManager(IMediator mediator, CampaignDbContext campaignDbContext, IJsonObjectConverter<Receipt> receiptObjectConverter)
    {
        _mediator = mediator;
        _campaignDbContext = campaignDbContext;
        _receiptObjectConverter = receiptObjectConverter;
    }

    /// <summary>
    /// Each filter that is present adds another Where, so the filters combine with AND. Absent
    /// filters leave the query unchanged, and with none set every non-deleted track is paged.
    /// </summary>
    public async Task<PageableReadOnlyCollection<TrackDto>> GetPage(GetPageRequest request)
    {
        var query = _campaignDbContext.Tracks
            .AsNoTracking()
            .Include(x => x.Campaign)
            .Include(x => x.CampaignMechanics)
            .NotDeleted()
            .AsQueryable();

        if (request.CampaignId.HasValue)
        {
            query = query.Where(o => o.CampaignId == request.CampaignId);
        }

        if (request.PublisherId.HasValue)
        {
            query = query.Where(o => o.PublisherId == request.PublisherId);
        }

        // A null, empty or whitespace-only customer id counts as no filter rather than matching
        // blank values.
        if (!string.IsNullOrWhiteSpace(request.PublisherCustomerId))
        {
            query = query.Where(o => o.PublisherCustomerId == request.PublisherCustomerId);
        }

        if (request.ReceiptId.HasValue)
        {
            // A track matches when the receipt is linked either through one of its receipt items
            // or directly through a track receipt.
            query = query.Where(o => o.TrackReceiptItems.Select(ri => ri.ReceiptId).Contains(request.ReceiptId.Value)
                                     || o.TrackReceipts.Select(ri => ri.ReceiptId).Contains(request.ReceiptId.Value));
        }

        if (request.IsActive.HasValue)
        {
            query = query.Where(o => o.IsActive == request.IsActive.Value);
        }

        if (request.CreatedAtFrom.HasValue)
        {
            // The creation window is half-open: From is exclusive and To inclusive, so a track
            // created exactly at From is left out while one created exactly at To is kept.
            query = query.Where(o => o.CreatedAt > request.CreatedAtFrom.Value);
        }

        if (request.CreatedAtTo.HasValue)
        {
            query = query.Where(o => o.CreatedAt <= request.CreatedAtTo.Value);
        }

        // Sorting comes before paging so each page is cut from the ordered sequence.
        query = query.SortWithOptions(request);

        var result = await query.ToPageableReadOnlyCollectionAsync(request);
        // The total count is passed through as is, and only the returned page's rows are mapped.
        return new PageableReadOnlyCollection<TrackDto>
        {
            TotalCount = result.TotalCount,
            Items = result.Items.Select(StorageEntityToDto).ToImmutableList()
        };
    }

    public async Task<TrackDto?> GetById(Guid id)
    {
        // SingleOrDefaultAsync gives null when no non-deleted track has this id and throws if more
        // than one does.
        var track = await _campaignDbContext.Tracks
            .AsNoTracking()
            .Include(x => x.Campaign)
            .Include(x => x.CampaignMechanics)
            .NotDeleted()
            .Where(x => x.Id == id)
            .SingleOrDefaultAsync();
        return StorageEntityToDto(track);
    }

    public async Task<PageableReadOnlyCollection<TrackReceiptDto>?> GetReceiptsForTrack(GetReceiptsForTrackRequest request)
    {
        // Both link collections are loaded with the track, so the receipt list below is assembled
        // in memory. A missing or deleted track yields null rather than an empty page.
        var track = await _campaignDbContext.Tracks
            .AsNoTracking()
            .Include(x => x.Campaign)
            .Include(x => x.CampaignMechanics)
            .NotDeleted()
            .Include(o => o.TrackReceipts)
            .Include(o => o.TrackReceiptItems)
            .Where(o => o.Id == request.TrackId)
            .FirstOrDefaultAsync();
        if (track is null)
        {
            return null;
        }

        // Union drops pairs that match in both receipt id and time, and grouping then keeps one
        // entry per receipt with its latest link time. Example: receipt R linked directly at 10:00
        // and through an item at 12:00 sorts by 12:00, ahead of a receipt whose latest link is
        // 11:00.
        var allReceiptIds = track.TrackReceipts.Select(o => new { o.CreatedAt, o.ReceiptId })
            .Union(track.TrackReceiptItems.Select(o => new { o.CreatedAt, o.ReceiptId }))
            .GroupBy(o => o.ReceiptId)
            .Select(o => new { ReceiptId = o.Key, CreatedAt = o.OrderByDescending(i => i.CreatedAt).First().CreatedAt })
            .OrderByDescending(o => o.CreatedAt)
            .Select(o => o.ReceiptId)
            .ToList();

        // Paging applies to the in-memory id list, while the totals returned below count every
        // distinct receipt of the track.
        var receiptIds = allReceiptIds.PageWithOptions(request).ToArray();
        if (!receiptIds.Any())
        {
            // A page past the end returns only the total count and makes no mediator calls.
            return new PageableReadOnlyCollection<TrackReceiptDto> { TotalCount = (uint)allReceiptIds.Count };
        }

        var result = new List<TrackReceiptDto>(receiptIds.Length);

        // Receipts are fetched one at a time, so a page costs one awaited mediator request per
        // receipt.
        foreach (var receiptId in receiptIds)
        {
            var receipt = await _mediator.Send(new Query(receiptId));

            result.Add(new TrackReceiptDto
            {
                Receipt = new ReceiptDto
                {
                    Id = receiptId,
                    DateTime = receipt.CreatedAt,
                    FiscalDocumentNumber = (long?)receipt.Properties.GetValueOrDefault(PropertyNames.RussianFns.FiscalDocumentNumber) ?? 0,
                    FiscalDriveNumber = (string?)receipt.Properties.GetValueOrDefault(PropertyNames.RussianFns.FiscalDriveNumber) ?? string.Empty,
                    FiscalSign = (long?)receipt.Properties.GetValueOrDefault(PropertyNames.RussianFns.FiscalSign) ?? 0,
                    OperationType = (int?)receipt.Properties.GetValueOrDefault(PropertyNames.RussianFns.OperationType) ?? 0,
                    TotalSum = receipt.Total
                },
                TrackReceipt = new TrackReceiptInfoDto
                {
                    CreatedAt = track.TrackReceipts.FirstOrDefault(i => i.ReceiptId == receiptId)?.CreatedAt
                },
                TrackReceiptItems = track.TrackReceiptItems.Where(i => i.ReceiptId == receiptId)
                    .Select(i => new TrackReceiptItemInfoDto
                    {
                        CreatedAt = i.CreatedAt,
                        Position = i.Position
                    }).ToList(),
            });
        }

        return new PageableReadOnlyCollection<TrackReceiptDto>
        {
            TotalCount = (uint)allReceiptIds.Count, Items = result
        };
    }

    /// <summary>
    /// Campaign is read without a null check, so callers must include it, as the queries above do.
    /// Mechanics is optional and maps to null.
    /// </summary>
    private static TrackDto? StorageEntityToDto(Storage.Track? track)
    {
        if (track == null)
        {
            return null;
        }

        return new TrackDto
        {
            Id = track.Id,
            CreatedAt = track.CreatedAt,
            UpdatedAt = track.UpdatedAt,
            Publisher = new PublisherDto
            {
                Id = track.PublisherId
            },
            PublisherCustomerId = track.PublisherCustomerId,
            Campaign = new CampaignDto
            {
                Id = track.CampaignId,
                Code = track.Campaign.Code,
                Mechanics = track.CampaignMechanics == null ? null : new CampaignMechanicsDto
                {
                    Id = track.CampaignMechanics.Id,
                    Code = track.CampaignMechanics.Code
                }
            },
            IsActive = track.IsActive,
            Stage = track.Stage,
            ReceiptsCount = track.ReceiptsCount,
            TotalObjectsCount = track.TotalObjectsCount,
            RewardObjectsCount = track.RewardObjectsCount,
            TotalObjectsAmount = track.TotalObjectsAmount,
            RewardObjectsAmount = track.RewardObjectsAmount,
            AverageObjectsAmount = track.AverageObjectsAmount,
            AverageRewardObjectsAmount = track.AverageRewardObjectsAmount,
            TotalObjectsLimitedAmount = track.TotalObjectsLimitedAmount,
            RewardObjectsLimitedAmount = track.RewardObjectsLimitedAmount,
            TotalCashback = track.TotalCashback
        };
    }
}
