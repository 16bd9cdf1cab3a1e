/*
 * Reads, lists, creates, bulk-updates, edits and soft-deletes campaigns through an EF Core
 * context, and maps the stored entities to DTOs. Removal sets DeletedAt instead of deleting rows,
 * so the queries, filtered includes and mappers all skip rows that have a DeletedAt. Mechanics are
 * stored as a serialized definition: MechanicsDtoToCampaignMechanics writes it and
 * DeserializeCampaignMechanics reads it back. CampaignToDto uses the first mechanic's rewardable
 * codes to mark which groups are rewardable. CreateCampaignAsync saves and then re-reads the
 * campaign through GetCampaignAsync. EditCampaignAsync saves inside a transaction kept in
 * _transaction, which StartTransactionAsync must open before CommitTransaction commits it.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Core.Serialization;

using Campaign.Contracts;
using Campaign.Management.Campaigns.Mechanics;
using Campaign.Management.Contracts.Campaigns;
using Campaign.Management.Contracts.Campaigns.Mechanics;
using Campaign.Storage;
using Core.Contracts;
using Core.Contracts.Http;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;
using Core.Storage.EntityFrameworkCore.Http;

using System.Collections.Immutable;
using System.Linq.Expressions;

using Core.Extensions;
using Campaign.Management.Contracts;
using Platform.ReceiptRequests.App.Client;
using Core.CallAsync;

namespace Campaign.Management.Campaigns;

public partial class CampaignManager : ICampaignManager
{
    /// <summary>
    /// Loads one campaign with change tracking and maps it with CampaignToDtoV2, returning null
    /// when no row has the id. When showCombinedCampaigns is true, the include and exclude KKT list
    /// links are not loaded. The other related sets are loaded in both cases.
    /// </summary>
    public async Task<CampaignDtoV2?> GetCampaignV2Async(
        Guid campaignId, 
        bool showCombinedCampaigns = false, 
        CancellationToken cancellationToken = default)
    {
        // The id filter is shared by both branches, which differ only in their Include chains.
        var campaignsQuery = _dbContext.Campaigns
            .Where(c => c.Id == campaignId);

        // Each filtered Include keeps only rows without DeletedAt. CampaignToDtoV2 does not filter
        // again, so these filters decide what the V2 DTO shows. The ThenInclude on FacetGroup
        // loads only live facets, and the DTO's FacetsCount is counted from them.
        var campaign = showCombinedCampaigns
            ? await campaignsQuery
                .Include(c => c.CampaignAdditionalGroups.Where(cag => !cag.DeletedAt.HasValue))
                .Include(c => c.CampaignFacetGroups.Where(cfg => !cfg.DeletedAt.HasValue))
                    .ThenInclude(cfg => cfg.FacetGroup!.FacetGroupFacets.Where(f => !f.DeletedAt.HasValue))
                .Include(c => c.CampaignMechanics.Where(cm => !cm.DeletedAt.HasValue))
                .Include(c => c.PublisherCampaigns.Where(pc => !pc.DeletedAt.HasValue))
                .Include(c => c.CampaignCampaignTags.Where(ct => !ct.DeletedAt.HasValue))
                    .ThenInclude(ct => ct.Tag)
                .FirstOrDefaultAsync(cancellationToken)
            : await campaignsQuery
                .Include(c => c.ExceptForKktLists.Where(o => !o.DeletedAt.HasValue))
                .Include(c => c.OnlyForKktLists.Where(o => !o.DeletedAt.HasValue))
                .Include(c => c.CampaignAdditionalGroups.Where(cag => !cag.DeletedAt.HasValue))
                .Include(c => c.CampaignFacetGroups.Where(cfg => !cfg.DeletedAt.HasValue))
                    .ThenInclude(cfg => cfg.FacetGroup!.FacetGroupFacets.Where(f => !f.DeletedAt.HasValue))
                .Include(c => c.CampaignMechanics.Where(cm => !cm.DeletedAt.HasValue))
                .Include(c => c.PublisherCampaigns.Where(pc => !pc.DeletedAt.HasValue))
                .Include(c => c.CampaignCampaignTags.Where(ct => !ct.DeletedAt.HasValue))
                    .ThenInclude(ct => ct.Tag)
                .FirstOrDefaultAsync(cancellationToken);

        if (campaign == null)
            return null;

        return CampaignToDtoV2(campaign);
    }
    
    /// <summary>
    /// Loads the same graph as GetCampaignV2Async, but with AsNoTracking, so the entities come back
    /// detached from the context. CreateCampaignAsync calls this method after saving to build its
    /// return value. With the default showCombinedCampaigns of false, the KKT list links are
    /// included.
    /// </summary>
    public async Task<CampaignOutputDto?> GetCampaignAsync(
        Guid campaignId, 
        bool showCombinedCampaigns = false, 
        CancellationToken cancellationToken = default)
    {
        var campaignsQuery = _dbContext.Campaigns.AsNoTracking()
            .Where(c => c.Id == campaignId);

        var campaign = showCombinedCampaigns
           ? await campaignsQuery
               .Include(c => c.PublisherCampaigns.Where(pc => !pc.DeletedAt.HasValue))
               .Include(c => c.CampaignCampaignTags.Where(ct => !ct.DeletedAt.HasValue))
                   .ThenInclude(ct => ct.Tag)
               .Include(c => c.CampaignAdditionalGroups.Where(cag => !cag.DeletedAt.HasValue))
               .Include(c => c.CampaignFacetGroups.Where(cfg => !cfg.DeletedAt.HasValue))
                   .ThenInclude(cfg => cfg.FacetGroup!.FacetGroupFacets.Where(f => !f.DeletedAt.HasValue))
               .Include(c => c.CampaignMechanics.Where(cm => !cm.DeletedAt.HasValue))
               .FirstOrDefaultAsync(cancellationToken)
           : await campaignsQuery
               .Include(c => c.PublisherCampaigns.Where(pc => !pc.DeletedAt.HasValue))
               .Include(c => c.CampaignCampaignTags.Where(ct => !ct.DeletedAt.HasValue))
                   .ThenInclude(ct => ct.Tag)
               .Include(c => c.ExceptForKktLists.Where(o => !o.DeletedAt.HasValue))
               .Include(c => c.OnlyForKktLists.Where(o => !o.DeletedAt.HasValue))
               .Include(c => c.CampaignAdditionalGroups.Where(cag => !cag.DeletedAt.HasValue))
               .Include(c => c.CampaignFacetGroups.Where(cfg => !cfg.DeletedAt.HasValue))
                   .ThenInclude(cfg => cfg.FacetGroup!.FacetGroupFacets.Where(f => !f.DeletedAt.HasValue))
               .Include(c => c.CampaignMechanics.Where(cm => !cm.DeletedAt.HasValue))
               .FirstOrDefaultAsync(cancellationToken);

        if (campaign == null)
            return null;

        // CampaignToDto filters out rows with a DeletedAt again, which repeats the filtered
        // includes above for this query.
        return CampaignToDto(campaign);
    }

    /// <summary>
    /// Projects just three columns instead of loading the entity. SingleOrDefaultAsync throws if
    /// more than one row matches the id.
    /// </summary>
    public async Task<(long? Start, long? Finish, long? ParticipantCount)> GetCampaignIntervalWithParticipantCountAsync(
        Guid campaignId,
        CancellationToken cancellationToken = default)
    {
        var interval = await _dbContext.Campaigns
            .Where(c => c.Id == campaignId)
            .Select(c => new { 
                c.Start, 
                c.Finish,
                ParticipantCount = (long?)c.ParticipantsCount
            })
            .SingleOrDefaultAsync(cancellationToken);

        // A missing campaign gives (null, null, null). The cast to long? in the projection is what
        // makes ParticipantCount nullable in that case.
        return interval is null
            ? (null, null, null)
            : (interval.Start, interval.Finish, interval.ParticipantCount);
    }

    /// <summary>
    /// Lists campaigns that are not soft-deleted, optionally narrowed to one KKT list, as short
    /// DTOs.
    /// </summary>
    public async Task<IEnumerable<CampaignShortDto>> GetCampaignList(
        Guid? kktListId,
        bool showCombinedCampaigns = false,
        CancellationToken cancellationToken = default)
    {
        // The OnlyForKktLists include is not filtered here. The KKT list filter below checks
        // DeletedAt itself inside the query.
        var query = _dbContext.Campaigns
            .AsNoTracking()
            .Include(c => c.OnlyForKktLists)
            .Include(c => c.CampaignCampaignTags.Where(ct => !ct.DeletedAt.HasValue))
                .ThenInclude(ct => ct.Tag)
            .AsQueryable();

        // With no kktListId, every live campaign is listed. For example, with kktListId L: in
        // combined mode a campaign matches when L is among its live include links. Otherwise it
        // must also have no live exclude link to L.
        if (kktListId != null)
        {
            query = showCombinedCampaigns
                ? query.Where(c => c.OnlyForKktLists.Where(o => !o.DeletedAt.HasValue).Any(o => o.KktListId == kktListId))
                : query.Where(c =>
                    !c.ExceptForKktLists.Where(o => !o.DeletedAt.HasValue).Any(o => o.KktListId == kktListId) &&
                    c.OnlyForKktLists.Where(o => !o.DeletedAt.HasValue).Any(o => o.KktListId == kktListId)
            );
        }
        // Applied after the KKT list filter, so soft-deleted campaigns are dropped in every case.
        query = query.Where(o => !o.DeletedAt.HasValue);
        var campaigns = await query
            .ToArrayAsync(cancellationToken);

        // The mapping runs in memory after ToArrayAsync, so MapCampaignStatus is a plain C# call
        // and is not translated to SQL. A tag link without a loaded Tag gives a null entry in
        // Tags.
        return campaigns
            .Select(c => new CampaignShortDto()
            {
                CampaignType = c.CampaignType,
                Code = c.Code,
                Finish = c.Finish,
                Start = c.Start,
                Id = c.Id,
                LastModified = c.LastModified,
                Name = c.Name,
                ParticipantsCount = c.ParticipantsCount,
                PersonalDataConsentRequired = c.PersonalDataConsentRequired,
                Status = MapCampaignStatus(c),
                Priority = c.Priority,
                Tags = [.. c.CampaignCampaignTags.Select(cct => cct?.Tag?.Name)]
            }).ToArray();
    }

    /// <summary>
    /// Builds a new campaign graph from the request, saves it in one SaveChangesAsync, and returns
    /// the stored campaign re-read as a DTO. The method needs at least one live facet group, KKT
    /// list and publisher to exist.
    /// </summary>
    public async Task<CampaignOutputDto> CreateCampaignAsync(
        CampaignDto request,
        CancellationToken cancellationToken = default)
    {
        // Gathers one sentence for each missing prerequisite, so a single exception can report all
        // of them.
        var msg = "";

        // Each of the three lists is loaded here only so the emptiness checks below can run. For
        // example, with no live KKT lists and no live publishers, msg ends up with two sentences.
        var existedFacetCodes = await _dbContext.FacetGroups.Where(o => !o.DeletedAt.HasValue).Select(o => o.Code).ToListAsync(cancellationToken);
        if (existedFacetCodes.Count == 0)
            msg += "Не создано ни одной группы товаров. ";

        var existedKktListIds = await _dbContext.KktLists.Where(o => !o.DeletedAt.HasValue).Select(o => o.Id).ToListAsync(cancellationToken);
        if (existedKktListIds.Count == 0)
            msg += "Не создано ни одного списка ККТ. ";

        var existedPublisherIds = await _dbContext.Publishers.Where(o => !o.DeletedAt.HasValue).Select(o => o.Id).ToListAsync(cancellationToken);
        if (existedPublisherIds.Count == 0)
            msg += "Не создано ни одного поставщика. ";

        // The throw happens before any entity is built, so a failed check adds nothing to the
        // context.
        if (!existedFacetCodes.Any() ||
            !existedKktListIds.Any() ||
            !existedPublisherIds.Any())
            throw BusinessValidationException.OfMessage(msg);

        // Most entities take DateTime timestamps. The additional groups take the DateTimeOffset
        // value below instead.
        var utcNow = DateTime.UtcNow;
        // The id is made in code so that every child row built below can carry CampaignId before
        // anything is saved.
        var campaignId = Guid.NewGuid();
        var utcNowOffset = DateTimeOffset.UtcNow;
        // A null facet, additional or mechanics list becomes an empty collection. PublisherIds and
        // its Items are read without a null guard, so the request must always supply them. Each
        // facet group entry gets its own new FacetGroup with no facets.
        var campaign = new Storage.Campaign()
        {
            Id = campaignId,
            CreatedAt = utcNow,
            UpdatedAt = utcNow,
            Start = request.Start,
            Finish = request.Finish,
            Name = request.Name,
            Code = request.Code,
            DetailedDescription = request.DetailedDescription,
            Priority = request.Priority,
            LastModified = utcNow,
            EmissionMethod = (int)request.EmissionMethod,
            RewardDelayInterval = request.RewardDelayInterval,
            CampaignType = (int)request.CampaignType,
            CampaignFacetGroups = request.FacetGroupsList?.Items?.Select(x => new Storage.CampaignFacetGroup()
            {
                Id = Guid.NewGuid(),
                CreatedAt = utcNow,
                UpdatedAt = utcNow,
                CampaignId = campaignId,
                Code = x.CampaignProductCode,
                FacetCriteria = x.FacetCriteria == null ? null : _facetGroupCriteriaConverter.Serialize(x.FacetCriteria),
                IncludeClassIds = x.IncludeClassIds?.ToArray(),
                ExcludeClassIds = x.ExcludeClassIds?.ToArray(),
                FacetGroup = new()
                {
                    Id = Guid.NewGuid(),
                    CreatedAt = utcNow,
                    UpdatedAt = utcNow,
                    Name = x.Name,
                    Description = x.Description,
                    FacetGroupFacets = []
                }
            }).ToList() ?? [],
            CampaignAdditionalGroups = request.AdditionalGroupsList?.Items?.Select(x => new Storage.CampaignAdditionalGroup()
            {
                Id = Guid.NewGuid(),
                Code = x.CampaignProductCode,
                CampaignId = campaignId,
                Criteria = x.Criteria == null ? null : _additionalCampaignCriteriaConverter.Serialize(x.Criteria),
                CreatedAt = utcNowOffset,
                UpdatedAt = utcNowOffset,
                DeletedAt = null,
            }).ToList() ?? [],
            PublisherCampaigns = request.PublisherIds.Items.Select(x => new Storage.PublisherCampaign()
            {
                Id = Guid.NewGuid(),
                CreatedAt = utcNow,
                CampaignId = campaignId,
                PublisherId = x
            }).ToList(),
        };

        // Tag names are trimmed and lower-cased before they are matched. For example, " Promo "
        // and "PROMO" both become "promo".
        var formedNames = request.Tags?.Select(x => x.Trim().ToLowerInvariant()).ToImmutableList() ?? [];
        // Only live tags whose normalized name is in the request are loaded. Those tags are linked
        // again and not created a second time.
        var existedTags = await _dbContext.CampaignTags
            .Where(o => !o.DeletedAt.HasValue && formedNames.Contains(o.Name))
            .ToListAsync(cancellationToken);
        IEnumerable<string> existedNames = existedTags.Select(x => x.Name);
        // Every normalized name with no live tag becomes a new CampaignTag with a fresh id. The
        // tag is saved through AddRangeAsync further down.
        var newTags = formedNames.Where(x => !existedNames.Contains(x)).Select(x => new Storage.CampaignTag()
        {
            Id = Guid.NewGuid(),
            CreatedAt = DateTime.UtcNow,
            Name = x.Trim().ToLowerInvariant()
        }).ToImmutableList();
        // The links point to new and existing tags alike, through both CampaignTagId and the Tag
        // navigation.
        campaign.CampaignCampaignTags = [
            .. newTags.Select(x => new Storage.CampaignCampaignTag()
            {
                CampaignId = campaignId,
                CampaignTagId = x.Id,
                CreatedAt = DateTime.UtcNow,
                Tag = x
            }),
            .. existedTags.Select(x => new Storage.CampaignCampaignTag()
            {
                CampaignId = campaignId,
                CampaignTagId = x.Id,
                CreatedAt = DateTime.UtcNow,
                Tag = x
            })];

        // Codes from facet and additional groups flagged IsRewardable are gathered into one array.
        // Each mechanic stores this array in its definition, and CampaignToDto later reads it back
        // to restore the IsRewardable flags.
        var rewardableCodes = (request.FacetGroupsList?.Items?
            .Where(x => x.IsRewardable)
            .Select(x => x.CampaignProductCode) ?? [])
            .Concat(request.AdditionalGroupsList?.Items?
                .Where(x => x.IsRewardable)
                .Select(x => x.CampaignProductCode) ?? [])
            .ToArray();

        // Each mechanics DTO becomes an entity whose Definition is serialized by
        // MechanicsDtoToCampaignMechanics. That method throws when a DTO has no stages.
        campaign.CampaignMechanics = request.MechanicsList?.Items?.Select(x => MechanicsDtoToCampaignMechanics(x, rewardableCodes)).ToList() ?? [];

        // When the request has an include list with no items, the campaign gets a single include
        // link whose id comes from ToGuid on a fixed string. Otherwise only non-null entries with
        // a non-default id are kept. If request.KktLists is null, the else branch assigns null.
        if (campaign.OnlyForKktLists is not null && request is { KktLists.Include.Items: [] })
            campaign.OnlyForKktLists = [new()
            {
                KktListId = "allstrings".ToGuid(),
                CreatedAt = DateTime.UtcNow,
            }];
        else
            campaign.OnlyForKktLists = request.KktLists?.Include.Items
                .Where(o => o != null && o.Id != default)
                .Select(o => new Storage.CampaignKktList()
                {
                    KktListId = o.Id,
                    CreatedAt = DateTime.UtcNow,
                }).ToArray();

        // Exclude links keep the same non-null and non-default id filter. When KktLists is
        // non-null, its Exclude list must be non-null too.
        campaign.ExceptForKktLists = request.KktLists?.Exclude.Items
            .Where(o => o != null && o.Id != default)
            .Select(o => new Storage.ExceptedCampaignKktList()
            {
                KktListId = o.Id,
                CreatedAt = DateTime.UtcNow,
            }).ToArray();

        // The campaign and each child set are added before the single save. The child entities are
        // the same instances reachable from the campaign's navigations.
        await _dbContext.Campaigns.AddAsync(campaign, cancellationToken);
        await _dbContext.PublisherCampaigns.AddRangeAsync(campaign.PublisherCampaigns, cancellationToken);
        await _dbContext.FacetGroups.AddRangeAsync(campaign.CampaignFacetGroups.Select(o => o.FacetGroup!), cancellationToken);
        await _dbContext.CampaignFacetGroups.AddRangeAsync(campaign.CampaignFacetGroups, cancellationToken);
        // Additional groups are added only when there is at least one.
        if (campaign.CampaignAdditionalGroups?.Any() == true)
            await _dbContext.CampaignAdditionalGroups.AddRangeAsync(campaign.CampaignAdditionalGroups, cancellationToken);
        await _dbContext.CampaignMechanics.AddRangeAsync(campaign.CampaignMechanics, cancellationToken);
        await _dbContext.CampaignTags.AddRangeAsync(newTags, cancellationToken);
        await _dbContext.CampaignCampaignTags.AddRangeAsync(campaign.CampaignCampaignTags, cancellationToken);

        // All inserts go to the database in this one SaveChangesAsync call.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Reads the campaign back without tracking through GetCampaignAsync. The null-forgiving
        // operator relies on the row saved just above.
        return (await GetCampaignAsync(campaignId, cancellationToken: cancellationToken))!;
    }

    /// <summary>
    /// Applies the same name, description, priority, optional reward delay and publisher set to
    /// every campaign whose id is in ids. Ids with no matching campaign are ignored, and one save
    /// covers them all.
    /// </summary>
    public async Task MassUpdateCampaignAsync(
        IEnumerable<Guid> ids,
        CampaignMassUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        // The entities are tracked, so changing them in the loop is enough for SaveChangesAsync to
        // write them. Only live publisher links are loaded, so the sync below compares against
        // live links only.
        var campaigns = await _dbContext.Campaigns
            .Where(o => ids.Contains(o.Id))
            .Include(o => o.PublisherCampaigns.Where(o => !o.DeletedAt.HasValue))
            .Include(o => o.CampaignFacetGroups.Where(o => !o.DeletedAt.HasValue))
            .ThenInclude(o => o.FacetGroup)
            .ThenInclude(o => o!.FacetGroupFacets.Where(o => !o.DeletedAt.HasValue))
            .ToArrayAsync(cancellationToken);


        foreach (var campaign in campaigns)
        {
            // The timestamp is taken for each campaign, so campaigns in one call can get slightly
            // different UpdatedAt values.
            var utcNow = DateTime.UtcNow;
            var campaignId = campaign.Id;

            campaign.UpdatedAt = utcNow;
            campaign.Name = request.Name;
            campaign.LastModified = utcNow;
            campaign.DetailedDescription = request.DetailedDescription;
            campaign.Priority = request.Priority;

            // A null RewardDelayInterval keeps the stored value. Name, DetailedDescription and
            // Priority are always overwritten, even with null.
            if (request.RewardDelayInterval is not null)
                campaign.RewardDelayInterval = request.RewardDelayInterval;

            // When request.PublisherIds is null, no link is soft-deleted and none is added, so the
            // publisher set stays as it is. For example, with live links {A, B} and a request of
            // {B, C}, A is soft-deleted.
            foreach (var publisherCampaign in campaign.PublisherCampaigns.Where(o => request.PublisherIds is not null && !request.PublisherIds.Contains(o.PublisherId)))
                publisherCampaign.DeletedAt = utcNow;

            // Continuing the example, only C has no link, so only C gets a new PublisherCampaign.
            var toAdd = request.PublisherIds?
                .Where(o => !campaign.PublisherCampaigns.Select(c => c.PublisherId).Contains(o))
                .Select(o => new Storage.PublisherCampaign()
                {
                    CreatedAt = utcNow,
                    CampaignId = campaignId,
                    PublisherId = o
                });

            // Reassigning the navigation with the new links added makes change detection find them
            // and insert them on save.
            campaign.PublisherCampaigns = [.. campaign.PublisherCampaigns, .. toAdd ?? []];
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Loads the campaign graph without tracking, changes it in memory to match the request, then
    /// attaches it with Update and saves inside a transaction. Children missing from the request
    /// are soft-deleted, not removed. The request must carry non-null Start, Finish, MechanicsList,
    /// Tags and PublisherIds.
    /// </summary>
    public async Task EditCampaignAsync(
        Guid campaignId,
        CampaignDto request,
        CancellationToken cancellationToken = default)
    {
        var utcNow = DateTime.UtcNow;
        var utcNowOffset = DateTimeOffset.UtcNow;

        // Загрузим существующую кампанию с включёнными связями (без отслеживания)
        var campaign = await _dbContext.Campaigns.AsNoTracking()
            .Where(c => c.Id == campaignId)
            .Include(c => c.CampaignGroup)
                .ThenInclude(g => g.CampaignGroupItems.Where(o => !o.DeletedAt.HasValue))
            .Include(c => c.PublisherCampaigns.Where(o => !o.DeletedAt.HasValue))
            .Include(c => c.CampaignCampaignTags)
                .ThenInclude(ct => ct.Tag)
            .Include(c => c.CampaignAdditionalGroups.Where(o => !o.DeletedAt.HasValue))
            .Include(c => c.CampaignMechanics.Where(o => !o.DeletedAt.HasValue))
            .Include(c => c.CampaignFacetGroups.Where(o => !o.DeletedAt.HasValue))
                .ThenInclude(x => x.FacetGroup)
                    .ThenInclude(x => x!.FacetGroupFacets.Where(o => !o.DeletedAt.HasValue))
            .Include(c => c.OnlyForKktLists)
            .Include(c => c.ExceptForKktLists)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing campaign stops the method before any change or transaction.
        if (campaign == null)
            throw BusinessValidationException.OfMessage($"Кампания с идентификатором {campaignId} не найдена.");

        // --- Редактирование других основных полей кампании ---
        campaign.UpdatedAt = utcNow;
        // Reading Value on a null Start or Finish throws InvalidOperationException, so the request
        // must supply both.
        campaign.Start = request.Start!.Value;
        campaign.Finish = request.Finish!.Value;
        campaign.Name = request.Name;
        campaign.DetailedDescription = request.DetailedDescription;
        campaign.Priority = request.Priority;
        campaign.LastModified = utcNow;
        campaign.EmissionMethod = (int)request.EmissionMethod;
        campaign.RewardDelayInterval = request.RewardDelayInterval;
        campaign.CampaignType = (int)request.CampaignType;

        // --- Group projects (FacetGroupsList) ---

        var requestFacetGroups = request.FacetGroupsList?.Items ?? [];
        var facetGroupChanges = new List<(FacetGroupVersion? Before, FacetGroupVersion? After)>();

        // Помечаем устаревшие campaignFacets на удаление
        foreach (var item in campaign.CampaignFacetGroups.Where(x => !requestFacetGroups.Any(y => y.CampaignProductCode == x.Code)).ToArray())
        {
            // The link is soft-deleted together with the live facets of its FacetGroup. The
            // FacetGroup row itself keeps its DeletedAt.
            item.DeletedAt = utcNow;

            foreach (var facetItem in item.FacetGroup!.FacetGroupFacets)
            {
                facetItem.DeletedAt = utcNow;
            }
        }

        // Добавляем новые или обновляем существующие FacetGroup
        foreach (var item in campaign.CampaignFacetGroups.Where(x => !x.DeletedAt.HasValue))
        {
            // First cannot fail here, because the previous loop soft-deleted every group whose
            // code is not in the request. Null Name or Description keep the stored values, while
            // null criteria or class ids clear them.
            var dto = requestFacetGroups.First(x => x.CampaignProductCode == item.Code);
            item.UpdatedAt = utcNow;
            item.FacetGroup!.UpdatedAt = utcNow;
            item.FacetGroup.Name = dto.Name ?? item.FacetGroup.Name;
            item.FacetGroup.Description = dto.Description ?? item.FacetGroup.Description;
            item.FacetCriteria = dto.FacetCriteria is not null ? _facetGroupCriteriaConverter.Serialize(dto.FacetCriteria) : null;
            item.IncludeClassIds = dto.IncludeClassIds?.ToArray();
            item.ExcludeClassIds = dto.ExcludeClassIds?.ToArray();
        }

        // Only codes absent from the loaded groups, and not null, become new groups. The groups
        // soft-deleted above all have codes missing from the request, so they never match.
        foreach (var item in requestFacetGroups
            .Where(x => !campaign.CampaignFacetGroups.Any(y => x.CampaignProductCode == y.Code) && x.CampaignProductCode != null)
            .ToArray())
        {
            var campaignFacetGroup = new CampaignFacetGroup()
            {
                CreatedAt = utcNow,
                UpdatedAt = utcNow,
                Code = item.CampaignProductCode,
                FacetCriteria = item.FacetCriteria is { } facetCriteria ? _facetGroupCriteriaConverter.Serialize(facetCriteria) : null,
                IncludeClassIds = item.IncludeClassIds?.ToArray(),
                ExcludeClassIds = item.ExcludeClassIds?.ToArray(),
                FacetGroup = new()
                {
                    CreatedAt = utcNow,
                    UpdatedAt = utcNow,
                    Name = item.Name,
                    Description = item.Description,
                    FacetGroupFacets = [],
                }
            };

            // A new group has no earlier version, so its entry is recorded with Before set to
            // null.
            facetGroupChanges.Add(
                (Before: null,
                After: CreateFacetGroupVersion(campaignFacetGroup)));

            campaign.CampaignFacetGroups.Add(campaignFacetGroup);

        }

        // Rewardable codes are rebuilt from the request and written into every updated or new
        // mechanics definition below.
        var rewardableFacetGroupCodes = requestFacetGroups
            .Where(x => x.IsRewardable)
            .Select(x => x.CampaignProductCode)
            .Concat((request.AdditionalGroupsList?.Items ?? [])
                .Where(x => x.IsRewardable)
                .Select(x => x.CampaignProductCode))
            .ToImmutableArray();

        // Помечаем устаревшие campaignMechanics на удаление
        foreach (var item in campaign.CampaignMechanics.Where(x => !request.MechanicsList!.Items.Any(y => y.Id == x.Id)))
        {
            // MechanicsList is dereferenced with the null-forgiving operator, so a null list
            // throws NullReferenceException here. Mechanics whose Id is not in the request are
            // soft-deleted.
            item.DeletedAt = utcNow;
        }

        // Обновляем существующие campaignMechanics
        foreach (var mechanicsId in request.MechanicsList!.Items.Where(x => x.Id.HasValue).Select(x => x.Id))
        {
            // Ids not found among the loaded live mechanics are skipped. Mechanics soft-deleted in
            // the loop above are excluded, so they are not updated.
            var entity = campaign.CampaignMechanics.FirstOrDefault(x => !x.DeletedAt.HasValue && x.Id == mechanicsId);
            if (entity == null)
                continue;

            var item = request.MechanicsList.Items.First(x => x.Id == mechanicsId);
            // Only Definition is replaced. Name, Code and the other entity columns keep their
            // stored values.
            entity.Definition = MechanicsDtoToCampaignMechanics(item, rewardableFacetGroupCodes).Definition;
        }

        // Добавляем новые campaignMechanics
        foreach (var item in request.MechanicsList!.Items
            .Where(x => !x.Id.HasValue)
            .Select(x => MechanicsDtoToCampaignMechanics(x, rewardableFacetGroupCodes))
            .ToArray())
        {
            // New mechanics have Id Guid.Empty from MechanicsDtoToCampaignMechanics, so they are
            // treated as new rows when the graph is attached.
            campaign.CampaignMechanics.Add(item);
        }

        // Sets the foreign key on every mechanic, including the ones just added, which are built
        // without CampaignId.
        campaign.CampaignMechanics.ToList().ForEach(x => x.CampaignId = campaign.Id);

        // --- Group Projects Version (FacetGroupVersions) ---
        if (_dbContext.CampaignFacetGroups.Local.FirstOrDefault(cfg => cfg.CampaignId == campaign.Id && cfg.Id == campaign.DefaultFacetGroupVersionId) is { } initialFacetGroup)
        {
            // Removing an entity from a DbSet's Local view marks it Deleted in the context. This
            // happens only if the context already tracks the facet group version that matches
            // DefaultFacetGroupVersionId.
            _dbContext.CampaignFacetGroups.Local.Remove(initialFacetGroup);
        }

        // --- Additional Projects (Additional Campaign Groups) ---
        var requestAdditionalGroups = request.AdditionalGroupsList?.Items ?? [];
        // Declared here and assigned only after the publisher sync below.
        Guid[] existingIds;

        // --- Add kktlists ---
        if (request.KktLists is not null)
        {
            // Include entries are compared by KktListId. Dropped ones are soft-deleted, and
            // missing ones are revived or added without repeating an id already present.
            foreach (var item in campaign.OnlyForKktLists.Where(o => !o.DeletedAt.HasValue).ToArray())
            {
                // Include must be non-null whenever KktLists is non-null.
                if (!request.KktLists.Include.Items.Select(x => x.Id).Contains(item.KktListId))
                    item.DeletedAt = utcNow;
            }

            foreach (var requestOnlyForKktList in request.KktLists.Include.Items)
            {
                // For example, with links L1 (live) and L2 (soft-deleted) and a request of {L2,
                // L3}, L1 is soft-deleted, L2 is revived and L3 is added.
                if (campaign.OnlyForKktLists.FirstOrDefault(o => o.KktListId == requestOnlyForKktList.Id) is { } existing)
                    existing.DeletedAt = null;
                else
                    campaign.OnlyForKktLists.Add(new CampaignKktList()
                    {
                        CreatedAt = DateTime.UtcNow,
                        KktListId = requestOnlyForKktList.Id,
                    });
            }

            // A null Exclude leaves the excluded KKT list links unchanged, while the include list
            // is still synced.
            if (request.KktLists.Exclude is not null)
            {
                foreach (var item in campaign.ExceptForKktLists.Where(o => !o.DeletedAt.HasValue).ToArray())
                {
                    if (!request.KktLists.Exclude.Items.Select(x => x.Id).Contains(item.KktListId))
                        item.DeletedAt = utcNow;
                }

                foreach (var requestExceptForKktList in request.KktLists.Exclude.Items)
                {
                    if (campaign.ExceptForKktLists.FirstOrDefault(o => o.KktListId == requestExceptForKktList.Id) is { } existing)
                        existing.DeletedAt = null;
                    else
                        campaign.ExceptForKktLists.Add(new ExceptedCampaignKktList()
                        {
                            CreatedAt = DateTime.UtcNow,
                            KktListId = requestExceptForKktList.Id
                        });
                }
            }
        }

        // Tags is required, and a null list throws here. Names are normalized the same way as in
        // CreateCampaignAsync.
        var editedTagsNames = request.Tags!.Select(x => x.Trim().ToLowerInvariant()).ToList();

        // Удаляем устаревшие CampaignCampaignTag
        foreach (var item in campaign.CampaignCampaignTags
            .Where(x => !x.DeletedAt.HasValue && !editedTagsNames.Contains(x.Tag.Name))
            .ToArray())
        {
            // The Tag navigation must be loaded for this name comparison, which is why Tag is
            // included in the load above.
            item.DeletedAt = utcNow;
        }

        // Links dropped by an earlier edit are revived rather than added again.
        foreach (var item in campaign.CampaignCampaignTags.Where(x => editedTagsNames.Contains(x.Tag.Name)))
            item.DeletedAt = null;

        // Добавляем новые, если их ещё нет
        var formedTags = request.Tags!.Select(x => x.Trim().ToLowerInvariant()).ToImmutableList();
        // Loads every live tag name, not only the requested ones, to decide which names need a new
        // tag.
        var existedNames = await _dbContext.CampaignTags.Where(o => !o.DeletedAt.HasValue).Select(x => x.Name).ToArrayAsync(cancellationToken);
        var newTags = formedTags.Where(x => !existedNames.Contains(x)).Select(x => new CampaignTag()
        {
            Id = Guid.NewGuid(),
            CreatedAt = DateTime.UtcNow,
            Name = x.Trim().ToLowerInvariant()
        }).ToArray();
        // Links revived just above already have a null DeletedAt, so they count as present and are
        // not duplicated. For a name without a new tag, the tag is fetched again from the
        // database, and First throws if no live tag has that name.
        var newCampaignTags = formedTags
            .Where(x => !campaign.CampaignCampaignTags.Any(o => !o.DeletedAt.HasValue && o.Tag.Name == x))
            .Select(x => new CampaignCampaignTag()
            {
                CampaignId = campaignId,
                CampaignTagId = (newTags.FirstOrDefault(o => o.Name == x) ??
                    _dbContext.CampaignTags.First(o => !o.DeletedAt.HasValue && o.Name == x)).Id,
                CreatedAt = DateTime.UtcNow,
                Tag = newTags.FirstOrDefault(o => o.Name == x) ??
                    _dbContext.CampaignTags.First(o => !o.DeletedAt.HasValue && o.Name == x)
            }).ToArray();

        foreach (var item in newCampaignTags)
        {
            // The links are added to the navigation and are also passed to AddRange before the
            // save.
            campaign.CampaignCampaignTags.Add(item);
        }

        // Groups are matched by Id. Each match has its code and criteria overwritten, and null
        // criteria clear the stored value.
        foreach (var item in campaign.CampaignAdditionalGroups
            .Where(x => requestAdditionalGroups!.Any(y => x.Id == y.Id)))
        {
            var newData = requestAdditionalGroups!.First(x => x.Id == item.Id);
            item.Code = newData.CampaignProductCode;
            item.Criteria = newData.Criteria == null ? null : _additionalCampaignCriteriaConverter.Serialize(newData.Criteria);
            item.UpdatedAt = utcNowOffset;
        }

        foreach (var item in campaign.CampaignAdditionalGroups
            .Where(x => !requestAdditionalGroups!.Any(y => x.Id == y.Id))
            .ToArray())
        {
            // Groups whose Id is missing from the request are soft-deleted with the DateTimeOffset
            // timestamp.
            item.DeletedAt = utcNowOffset;
        }
        // A request Id of Guid.Empty gets a new Guid, so several new groups without ids do not
        // collide. Entries with a null code are skipped.
        foreach (var item in requestAdditionalGroups!.Where(x => !campaign.CampaignAdditionalGroups.Any(y => x.Id == y.Id) && x.CampaignProductCode != null).ToArray())
        {
            var campaignAdditionalGroup = new CampaignAdditionalGroup()
            {
                Id = item.Id == Guid.Empty ? Guid.NewGuid() : item.Id,
                Code = item.CampaignProductCode!,
                CampaignId = campaignId,
                Criteria = item.Criteria == null ? null : _additionalCampaignCriteriaConverter.Serialize(item.Criteria),
                CreatedAt = utcNowOffset,
                UpdatedAt = utcNowOffset,
                DeletedAt = null,
            };

            campaign.CampaignAdditionalGroups.Add(campaignAdditionalGroup);

            // A tracked instance with the same key would make Add throw, so any such instance
            // is removed from the local view before the new group is added.
            if (_dbContext.CampaignAdditionalGroups.Local.FirstOrDefault(aci => aci.CampaignId == campaign.Id && aci.Id == campaignAdditionalGroup.Id) is { } addGroup)
            {
                _dbContext.CampaignAdditionalGroups.Local.Remove(addGroup);
            }
            // The explicit Add marks the group as Added before the whole graph is attached with
            // Update.
            _dbContext.CampaignAdditionalGroups.Add(campaignAdditionalGroup);
        }

        // --- CampaignPublishers ---
        foreach (var item in campaign.PublisherCampaigns
            .Where(x => !request.PublisherIds.Items.Contains(x.PublisherId) && !x.DeletedAt.HasValue)
            .ToArray())
        {
            // Only live links are loaded and compared, so the request list decides the final
            // publisher set.
            item.DeletedAt = utcNow;
        }

        // Publishers with no live link get a new link. The key is left unset, so the link is
        // inserted when the graph is attached.
        foreach (var item in request.PublisherIds.Items
            .Where(x => !campaign.PublisherCampaigns.Any(y => y.PublisherId == x && !y.DeletedAt.HasValue))
            .ToArray())
        {
            campaign.PublisherCampaigns.Add(new()
            {
                CreatedAt = utcNow,
                CampaignId = campaignId,
                PublisherId = item,
            });
        }

        // Collects the campaign ids already in this campaign's group. Without a group, this is an
        // empty array and the block below is skipped.
        existingIds = campaign.CampaignGroup?.CampaignGroupItems.Select(o => o.CampaignId).ToArray() ?? [];
        if (request.AdditionalGroupsList is not null && campaign.CampaignGroup is not null)
        {
            foreach (var id in request.AdditionalGroupsList.Items.Select(o => o.Id)
                .Where(id => !existingIds.Contains(id))
                .ToArray())
            {
                var addedCampaignGroupItem = new CampaignGroupItem()
                {
                    CampaignGroupId = campaign.CampaignGroup.Id,
                    CampaignId = id,
                    CreatedAt = utcNowOffset,
                    UpdatedAt = utcNowOffset,
                    DeletedAt = null,
                };
                campaign.CampaignGroup.CampaignGroupItems.Add(addedCampaignGroupItem);
            }
        }

        // The transaction is kept in _transaction and must be committed with CommitTransaction
        // after the save.
        await StartTransactionAsync(cancellationToken);

        // Update attaches the whole graph. Entities with a set key are marked Modified, and
        // entities whose generated key is unset are marked Added, so soft-deletes, revivals and
        // new rows are all saved.
        _dbContext.Campaigns.Update(campaign);

        // New tags and links are added explicitly, so they are inserted even though they are also
        // reachable from the campaign.
        _dbContext.CampaignTags.AddRange(newTags);

        _dbContext.CampaignCampaignTags.AddRange(newCampaignTags);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Commits the transaction and clears _transaction once SaveChangesAsync has succeeded.
        await CommitTransaction();
    }

    /// <summary>
    /// Soft-deletes a campaign and its live mechanics, facet groups with their FacetGroup and
    /// facets, KKT list links and its group item, all with one timestamp. Publisher links, tag
    /// links and additional groups are not loaded and keep their DeletedAt.
    /// </summary>
    public async Task DeleteCampaignAsync(
        Guid campaignId,
        CancellationToken cancellationToken = default)
    {
        var utcNow = DateTime.UtcNow;

        // AsTracking makes the DeletedAt changes below visible to SaveChangesAsync without calling
        // Update. The filtered includes mean only rows that are still live get the new timestamp.
        var campaign = await _dbContext.Campaigns
            .Where(c => c.Id == campaignId)
            .Include(c => c.CampaignMechanics.Where(o => !o.DeletedAt.HasValue))
            .Include(c => c.CampaignFacetGroups.Where(o => !o.DeletedAt.HasValue))
                .ThenInclude(cfg => cfg.FacetGroup)
                    .ThenInclude(fg => fg!.FacetGroupFacets.Where(f => !f.DeletedAt.HasValue))
            .Include(c => c.CampaignGroupItem)
            .Include(c => c.OnlyForKktLists.Where(o => !o.DeletedAt.HasValue))
            .Include(c => c.ExceptForKktLists.Where(o => !o.DeletedAt.HasValue))
            .AsTracking()
            .SingleOrDefaultAsync(cancellationToken);

        // A missing campaign throws before anything is changed.
        if (campaign == null)
            throw BusinessValidationException.OfMessage($"Кампания с идентификатором {campaignId} не найдена.");

        campaign.DeletedAt = utcNow;

        foreach (var item in campaign.CampaignMechanics)
            item.DeletedAt = utcNow;

        foreach (var item in campaign.CampaignFacetGroups)
        {
            item.DeletedAt = utcNow;
            // The null checks let a link whose FacetGroup or facets are not loaded be marked
            // without failing.
            if (item.FacetGroup != null)
                item.FacetGroup.DeletedAt = utcNow;
            if (item.FacetGroup?.FacetGroupFacets != null)
                foreach (var facet in item.FacetGroup.FacetGroupFacets)
                    facet.DeletedAt = utcNow;
        }

        foreach (var item in campaign.OnlyForKktLists)
            item.DeletedAt = utcNow;

        foreach (var item in campaign.ExceptForKktLists)
            item.DeletedAt = utcNow;

        // A group item that is already soft-deleted keeps its earlier timestamp.
        if (campaign.CampaignGroupItem is { DeletedAt: null } groupItem)
            groupItem.DeletedAt = utcNow;

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    // --- Helpers ---

    private static CampaignDtoStatus MapCampaignStatus(Storage.Campaign campaign) => campaign switch
    {
        { DeletedAt: not null }          => CampaignDtoStatus.Deleted,
        { Status: CampaignStatus.Active } => CampaignDtoStatus.Active,
        _                                => CampaignDtoStatus.Paused,
    };

    /// <summary>
    /// Maps a campaign to the output DTO and filters soft-deleted children itself, so the result
    /// does not depend on how the graph was loaded. mechanicsDefinitions is deferred, so each use
    /// below deserializes the definitions again.
    /// </summary>
    private CampaignOutputDto CampaignToDto(Storage.Campaign campaign)
    {
        var mechanicsDefinitions = campaign.CampaignMechanics
            .Where(x => !x.DeletedAt.HasValue)
            .Select(mechanics => (Entity: mechanics, Definition: DeserializeCampaignMechanics(mechanics)));

        // Start and Finish must be non-null, because Value throws otherwise. FacetGroup is read
        // without a null check in the facet filter, so it must be loaded. FacetsCount falls back
        // to 0 when the facets are missing. Publisher ids are sorted in ascending order.
        var result = new CampaignOutputDto()
        {
            Id = campaign.Id,
            Name = campaign.Name,
            Code = campaign.Code,
            DetailedDescription = campaign.DetailedDescription,
            Start = campaign.Start!.Value,
            Finish = campaign.Finish!.Value,
            LastModified = campaign.LastModified,
            ParticipantsCount = campaign.ParticipantsCount,
            Priority = campaign.Priority,
            CampaignType = (CampaignType)campaign.CampaignType,
            PersonalDataConsentRequired = campaign.PersonalDataConsentRequired,
            PersonalDataOfferText = campaign.PersonalDataOfferText,
            RewardDelayInterval = campaign.RewardDelayInterval,
            EmissionMethod = (EmissionMethod)campaign.EmissionMethod,
            AdditionalGroupsList = new CampaignDtoAdditionalList
            {
                Items = campaign.CampaignAdditionalGroups
                    .Where(x => !x.DeletedAt.HasValue)
                    .Select(a => new CampaignDtoAdditionalGroup
                    {
                        Id = a.Id,
                        CampaignProductCode = a.Code,
                        Criteria = a.Criteria == null ? null : _additionalCampaignCriteriaConverter.Deserialize(a.Criteria),
                    }).ToArray()
            },
            FacetGroupsList = new CampaignDtoFacetList
            {
                Items = campaign.CampaignFacetGroups
                    .Where(x => !x.DeletedAt.HasValue && !x.FacetGroup.DeletedAt.HasValue)
                    .Select(x => new CampaignDtoFacetGroup
                    {
                        Id = x.FacetGroupId,
                        Name = x.FacetGroup?.Name,
                        Description = x.FacetGroup?.Description,
                        CampaignProductCode = x.Code,
                        FacetCriteria = x.FacetCriteria != null
                            ? _facetGroupCriteriaConverter.Deserialize(x.FacetCriteria)
                            : null,
                        FacetsCount = (uint)(x.FacetGroup?.FacetGroupFacets?.Count(y => !y.DeletedAt.HasValue) ?? 0),
                        IncludeClassIds = x.IncludeClassIds,
                        ExcludeClassIds = x.ExcludeClassIds
                    }).ToArray()
            },
            MechanicsList = new CampaignDtoMechanicsList
            {
                Items = mechanicsDefinitions
                        .Select(x => MechanicsDefinitionToDto(x.Entity, x.Definition))
                        .ToArray()
            },
            PublisherIds = campaign.PublisherCampaigns.Where(x => !x.DeletedAt.HasValue).Select(x => x.PublisherId).OrderBy(o => o).ToPageableReadOnlyCollection(),
            Tags = [.. campaign.CampaignCampaignTags.Select(x => x?.Tag?.Name)],
            KktLists = new CampaignDtoKktLists
            {
                Include = new IdNameList
                {
                    Items = campaign.OnlyForKktLists!
                        .Where(x => x != null && !x.DeletedAt.HasValue)
                        .Select(k => new IdNameDto { Id = k.KktListId })
                        .ToArray()
                },
                Exclude = new IdNameList
                {
                    Items = campaign.ExceptForKktLists!
                        .Where(x => x != null && !x.DeletedAt.HasValue)
                        .Select(k => new IdNameDto { Id = k.KktListId })
                        .ToArray()
                }
            },
        };

        // Rewardable codes are read only from the first live mechanic. For example, if its codes
        // are ["A"], groups with CampaignProductCode "A" get IsRewardable true and every other
        // group keeps the DTO default. With no mechanics, no group is flagged.
        if (mechanicsDefinitions.Any())
        {
            result.FacetGroupsList.Items
                .Where(x => mechanicsDefinitions.First().Definition.RewardableCampaignProductCodes.Contains(x.CampaignProductCode))
                .ToList()
                .ForEach(x => x.IsRewardable = true);

            result.AdditionalGroupsList.Items
                .Where(x => mechanicsDefinitions.First().Definition.RewardableCampaignProductCodes.Contains(x.CampaignProductCode))
                .ToList()
                .ForEach(x => x.IsRewardable = true);
        }

        return result;
    }


    /// <summary>
    /// Maps a campaign to the V2 DTO without filtering on DeletedAt, so the filtered includes of
    /// GetCampaignV2Async decide which children appear. FacetsCount is null when FacetGroup or its
    /// facets are missing. The Include list is the only part that skips soft-deleted facet groups.
    /// DefaultFacetGroupVersion copies its fields from the first live facet group with Version 1,
    /// and its Id is Guid.Empty when there is none.
    /// </summary>
    private CampaignDtoV2 CampaignToDtoV2(Storage.Campaign campaign) => new()
    {
        Id = campaign.Id,
        Name = campaign.Name,
        Code = campaign.Code,
        DetailedDescription = campaign.DetailedDescription,
        Start = campaign.Start!.Value,
        Finish = campaign.Finish!.Value,
        LastModified = campaign.LastModified,
        ParticipantsCount = campaign.ParticipantsCount,
        Priority = campaign.Priority,
        CampaignType = (CampaignType)campaign.CampaignType,
        PersonalDataConsentRequired = campaign.PersonalDataConsentRequired,
        PersonalDataOfferText = campaign.PersonalDataOfferText,
        RewardDelayInterval = campaign.RewardDelayInterval,
        EmissionMethod = (EmissionMethod)campaign.EmissionMethod,
        AdditionalGroupsList = new CampaignDtoAdditionalList
        {
            Items = campaign.CampaignAdditionalGroups.Select(a => new CampaignDtoAdditionalGroup
            {
                CampaignAdditionalGroupId = a.Id,
                CampaignProductCode = a.Code,
                Criteria = a.Criteria is not null ? _additionalCampaignCriteriaConverter.Deserialize(a.Criteria) : null,
            }).ToArray()
        },
        FacetGroupsList = new CampaignDtoFacetList
        {
            Items = campaign.CampaignFacetGroups.Select(x => new CampaignDtoFacetGroup
            {
                Id = x.FacetGroupId,
                CampaignFacetGroupId = x.Id,
                Name = x.FacetGroup?.Name,
                Description = x.FacetGroup?.Description,
                CampaignProductCode = x.Code,
                FacetCriteria = x.FacetCriteria is not null
                    ? _facetGroupCriteriaConverter.Deserialize(x.FacetCriteria)
                    : null,
                FacetsCount = (uint?)x.FacetGroup?.FacetGroupFacets?.Count(y => !y.DeletedAt.HasValue),
                IncludeClassIds = x.IncludeClassIds,
                ExcludeClassIds = x.ExcludeClassIds
            }).ToArray(),
            Include = [.. campaign.CampaignFacetGroups
                .Where(x => !x.DeletedAt.HasValue)
                .Select(x => new IdNameDto()
                {
                    Id = x.FacetGroupId,
                })]
        },
        MechanicsList = new CampaignDtoMechanicsList
        {
            Items = campaign.CampaignMechanics
                    .Select(x => (Entity: x, Definition: DeserializeCampaignMechanics(x)))
                    .Select(x => MechanicsDefinitionToDto(x.Entity, x.Definition))
                    .ToArray()
        },
        PublisherIds = [.. campaign.PublisherCampaigns.Select(o => o.PublisherId).OrderBy(o => o)],
        Tags = [.. campaign.CampaignCampaignTags.Select(o => o?.Tag?.Name)],
        KktLists = new CampaignDtoKktLists
        {
            Include = new IdNameList
            {
                Items = campaign.OnlyForKktLists!
                    .Select(k => new IdNameDto { Id = k.KktListId })
                    .ToArray()
            },
            Exclude = new IdNameList
            {
                Items = campaign.ExceptForKktLists!
                    .Select(k => new IdNameDto { Id = k.KktListId })
                    .ToArray()
            }
        },
        DefaultFacetGroupVersion = new CampaignFacetGroupDto()
        {
            Id = campaign.CampaignFacetGroups
                .FirstOrDefault(o => o.Version == 1 && !o.DeletedAt.HasValue)?.Id ?? Guid.Empty,
            IncludeClassIds = campaign.CampaignFacetGroups
                .FirstOrDefault(o => o.Version == 1 && !o.DeletedAt.HasValue)?.IncludeClassIds,
            ExcludeClassIds = campaign.CampaignFacetGroups
                .FirstOrDefault(o => o.Version == 1 && !o.DeletedAt.HasValue)?.ExcludeClassIds,
            FacetCriteria = campaign.CampaignFacetGroups
                .FirstOrDefault(o => o.Version == 1 && !o.DeletedAt.HasValue)?.FacetCriteria,
            ModifiedAt = campaign.CampaignFacetGroups
                .FirstOrDefault(o => o.Version == 1 && !o.DeletedAt.HasValue)?.ModifiedAt,
            Change = null,
        },
        DefaultFacetGroupVersionId = campaign.DefaultFacetGroupVersionId
    };


    /// <summary>
    /// Builds the base definition with MechanicsDtoToMechanicsDefinition, then overrides its fields
    /// with the DTO values, serializes the result and wraps it in a new CampaignMechanics entity.
    /// Stairs forces MaxCalculationsCount to 1 and Infinity forces it to 0. Stages come from the
    /// first non-null list in the order Stages, StagesForPurchasedProducts,
    /// StagesForRewardableProducts, ScoreStages, and the method throws when all four are null.
    /// </summary>
    private CampaignMechanics MechanicsDtoToCampaignMechanics(
        CampaignDtoMechanicsDefinition mechanics,
        IEnumerable<string> rewardableCodes)
    {
        // Goals are rounded to two decimals and a missing goal becomes the default, for example
        // 10.456 becomes 10.46 and null becomes 0. Count maps to Uids, and every other
        // PurchaseType, including null, maps to Money.
        var def = MechanicsDtoToMechanicsDefinition(mechanics, rewardableCodes) with
        {
            RewardLifetime = mechanics.RewardLifetime,
            Type = mechanics.Type.GetValueOrDefault(),
            MaxCalculationsCount = mechanics.MechanicsType switch
            {
                CampaignMechanicsType.Stairs => 1,
                CampaignMechanicsType.Infinity => (uint?)0,
                _ => mechanics.MaxCalculationsCount
            },
            TimeZone = mechanics.TimeZone,
            MechanicsType = mechanics.MechanicsType.GetValueOrDefault(),
            LimitGoalReachOperand = mechanics.LimitGoalReachOperand,
            Stages = [.. (mechanics switch
            {
                { Stages: not null }                 => mechanics.Stages,
                { StagesForPurchasedProducts: not null } => mechanics.StagesForPurchasedProducts,
                { StagesForRewardableProducts: not null } => mechanics.StagesForRewardableProducts,
                { ScoreStages: not null }            => mechanics.ScoreStages,
                _                                    => throw BusinessValidationException.OfMessage("Mechanics stages are required.")
            }).Select(s => new CampaignStage
            {
                Goal = Math.Round(s.Goal.GetValueOrDefault(), 2),
                Reward = s.Reward.GetValueOrDefault(),
            })],
            FacetGroupValueType =
                mechanics.PurchaseType == CampaignMechanicsValueType.Count
                    ? MechanicsFacetGroupValueType.Uids
                    : MechanicsFacetGroupValueType.Money
        };

        // A DTO without an Id gives Guid.Empty, which EditCampaignAsync relies on so that new
        // mechanics are inserted. Version and DefinitionVersion are always 1, and Type falls back
        // to Accumulative.
        return new CampaignMechanics
        {
            Id = mechanics.Id ?? Guid.Empty,
            Code = mechanics.Code,
            Name = mechanics.Name,
            IsDefault = mechanics.IsDefault,
            Type = mechanics.Type ?? MechanicsType.Accumulative,
            MechanicsType = mechanics.MechanicsType?.ToString(),
            ParticipantWinsLimit = null,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            Class = "default",
            Version = 1,
            DefinitionVersion = 1,
            Definition = _mechanicsDefinitionConverter.Serialize(def),
        };
    }

    /// <summary>
    /// Returns one more than the largest version, or 1 for an empty list. For example, [1, 3] gives
    /// 4.
    /// </summary>
    private static uint NextVersion(List<uint> versions) => versions.Count > 0 ? versions.Max() + 1 : 1;

    /// <summary>
    /// Holds the transaction between StartTransactionAsync and CommitTransaction, so each manager
    /// instance has at most one open transaction through these helpers.
    /// </summary>
    private Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? _transaction;

    private async Task StartTransactionAsync(CancellationToken cancellationToken) =>
        _transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

    /// <summary>
    /// The field is cleared before CommitAsync runs, and await using disposes the transaction even
    /// if the commit throws. StartTransactionAsync must have been called first.
    /// </summary>
    private async Task CommitTransaction()
    {
        await using var transaction = _transaction!;
        _transaction = null;
        await transaction.CommitAsync();
    }
}
