/*
 * Reads campaigns from the Entity Framework context and maps them to output DTOs, and also
 * soft-deletes campaigns and applies mass updates. Single-campaign reads start from
 * GetQueryableForCampaign and list reads from QueryCampaigns. Both load entities without change
 * tracking and pass the mapped DTOs to the KKT list name enricher before returning them. Writes
 * change entities tracked by the shared context and persist them with one SaveChangesAsync call.
 * GetAll pages by resuming after the last Id returned, EnumerateIdsAndCodes streams pages from a
 * request cursor, and GetPage delegates to ToPageableReadOnlyCollectionAsync and also reports a
 * total count.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Campaign.Contracts;
using Campaign.Management.Campaigns.Calculations;
using Campaign.Management.Campaigns.GeoFilters;
using Campaign.Storage;
using Core.Contracts.Http;
using Core.RabbitMqTransport;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Campaign.Management.Campaigns;

public partial class CampaignManager
    : ICampaignManager
{
    /// <summary>
    /// Stores each dependency in its field with no null checks.
    /// </summary>
    public CampaignManager(
        IMediator mediator,
        CampaignDbContext dbContext,
        IValidator<CampaignDto>
            dtoValidator,
        IValidator<CampaignDtoFacetGroup>
            facetGroupValidator,
        IValidator<CampaignOutputDto>
            outputDtoValidator,
        IJsonObjectConverter<FacetCriteria>
            facetGroupCriteriaConverter,
        IJsonObjectConverter<AdditionalCampaignCriteria>
            additionalCampaignCriteriaConverter,
        IJsonObjectConverter<Dictionary<string, object>> dictionaryConverter,
        IJsonObjectConverter<Dictionary<string, CampaignImage>>
            imagesDictionaryConverter,
        IJsonObjectConverter<Mechanics.MechanicsDefinition>
            mechanicsDefinitionConverter,
        IBusPublisher<FacetGroupChangedEvent> facetChangedPublisher,
        CampaignKktListNameEnricher kktListNameEnricher,
        CampaignEntityAudit campaignAudit,
        ILogger<CampaignManager> logger,
        IJsonObjectConverter<GroupCampaignRestrictions>
            groupCampaignRestrictionsConverter,
        ICampaignRepository campaignRepository,
        ICampaignMechanicsCalculator campaignMechanicsCalculator,
        ICampaignGeoFiltersCalculator campaignGeoFiltersCalculator,
        ICampaignSaver campaignSaver
    )
    {
        _mediator                       = mediator;
        _dbContext                      = dbContext;
        _dtoValidator                   = dtoValidator;
        _facetGroupValidator                 = facetGroupValidator;
        _outputDtoValidator             = outputDtoValidator;
        _facetGroupCriteriaConverter    = facetGroupCriteriaConverter;
        _additionalCampaignCriteriaConverter
                                        = additionalCampaignCriteriaConverter;
        _dictionaryConverter            = dictionaryConverter;
        _imagesDictionaryConverter      = imagesDictionaryConverter;
        _mechanicsDefinitionConverter   = mechanicsDefinitionConverter;
        _facetChangedPublisher          = facetChangedPublisher;
        _kktListNameEnricher            = kktListNameEnricher;
        _campaignAudit                  = campaignAudit;
        _logger                         = logger;
        _groupCampaignRestrictionsConverter = groupCampaignRestrictionsConverter;
        this.campaignRepository         = campaignRepository;
        this.campaignMechanicsCalculator = campaignMechanicsCalculator;
        this.campaignGeoFiltersCalculator = campaignGeoFiltersCalculator;
        this.campaignSaver              = campaignSaver;
    }

    /// <summary>
    /// Returns null when no campaign matches the Id, and SingleOrDefaultAsync throws if more than
    /// one row matches. The entity is loaded with AsNoTracking, so the in-memory sorting and
    /// filtering below change only this detached graph and are never saved.
    /// </summary>
    public async Task<CampaignOutputDto?> Get(Guid campaignId)
    {
        var campaign = await GetQueryableForCampaign()
            .Where(x => x.Id == campaignId)
            .AsNoTracking()
            .SingleOrDefaultAsync();

        if (campaign is null)
        {
            return null;
        }

        SortFacetsAndPublishers(campaign);
        FilterDeletedEntities(campaign);

        var dto = CampaignStorageEntityToDto(campaign);
        // The enricher takes a collection, so the single DTO is wrapped in a one-element array;
        // its result is not used and the same dto instance is returned.
        await _kktListNameEnricher.Enrich(new[] { dto });

        return dto;
    }

    /// <summary>
    /// Walks campaign, then its facet group links, the linked facet group with the requested Id,
    /// that group's facet links and finally the facets, applying NotDeleted at every hop, and
    /// counts the facets left. An unknown campaign or a facet group not linked to it yields 0
    /// rather than an error.
    /// </summary>
    public async Task<int> CountFacets(Guid campaignId, Guid facetGroupId)
    {
        return await _dbContext.Campaigns
                               .NotDeleted()
                               .Where(c => c.Id == campaignId)
                               .SelectMany(c => c.CampaignFacetGroups)
                               .NotDeleted()
                               .Select(cfg => cfg.FacetGroup)
                               .NotDeleted()
                               .Where(fg => fg.Id == facetGroupId)
                               .SelectMany(fg => fg.FacetGroupFacets)
                               .NotDeleted()
                               .Select(fgf => fgf.Facet)
                               .NotDeleted()
                               .CountAsync();
    }

    /// <summary>
    /// Follows the same pipeline as Get but is keyed by Code; if two campaigns shared a code,
    /// SingleOrDefaultAsync would throw instead of picking one.
    /// </summary>
    public async Task<CampaignOutputDto?> GetByCode(string code)
    {
        var campaign = await GetQueryableForCampaign()
            .Where(x => x.Code == code)
            .AsNoTracking()
            .SingleOrDefaultAsync();

        if (campaign is null)
        {
            return null;
        }

        SortFacetsAndPublishers(campaign);
        FilterDeletedEntities(campaign);

        var dto = CampaignStorageEntityToDto(campaign);
        await _kktListNameEnricher.Enrich(new[] { dto });

        return dto;
    }

    /// <summary>
    /// Streams id, code and update time for campaigns page by page. EnumeratorCancellation lets a
    /// token passed through WithCancellation reach ct.
    /// </summary>
    public async IAsyncEnumerable<CampaignIdCodesOutputDto> EnumerateIdsAndCodes(
        GetIdsAndCodesRequest        request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The page callback is fetched before the first query runs and may be null, in which case
        // pages are only yielded.
        var callbackOnPage = await request.GetCallbackAndAwaitToken();
        
        // Rows are ordered by CreatedAt and projected to three columns. The page size, the Id key
        // selector and the cursor from the request go to ToPageAsAsyncEnum, which yields one page
        // at a time.
        await foreach (var page in _dbContext.Campaigns
                                             .OrderBy(c => c.CreatedAt)
                                             .Select(c =>
                                                         new
                                                         {
                                                             c.Id, c.Code,
                                                             c.UpdatedAt
                                                         })
                                             .AsSplitQuery()
                                             .AsNoTracking()
                                             .ToPageAsAsyncEnum(
                                                              request.Pagination.Size,
                                                              x => x.Id,
                                                              request.Pagination.Cursor,
                                                              ct))
        {
            if (callbackOnPage is not null)
            {
                // The callback receives the Ids of the whole page before any item of that page is
                // yielded to the consumer.
                await callbackOnPage(
                    page.Collection.Select(c => c.Id),
                    ct
                );
            }

            foreach (var item in page.Collection)
            {
                yield return new CampaignIdCodesOutputDto()
                             {
                                 Id         = item.Id,
                                 Code       = item.Code,
                                 LastUpdate = item.UpdatedAt
                             };
            }
            // Cancellation is checked once per page, after all of that page's items have been
            // yielded.
            ct.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Includes CampaignMechanics so the Mechanics array can be filled; returns null when no
    /// campaign has this Id.
    /// </summary>
    public async Task<CampaignIdCodesOutputDto?> GetIdsAndCodesById(
        Guid id, CancellationToken ct)
    {
        var campaign = await GetQueryableForCampaign()
            .Where(c => c.Id == id)
            .Include(c => c.CampaignMechanics)
            .AsNoTracking()
            .SingleOrDefaultAsync(ct);

        if (campaign is null)
        {
            return null;
        }

        // Unlike EnumerateIdsAndCodes, LastUpdate is not set here, while Mechanics holds one
        // id/code pair per loaded mechanic.
        return new CampaignIdCodesOutputDto()
               {
                   Id    = campaign.Id,
                   Code  = campaign.Code,
                   Mechanics = campaign.CampaignMechanics.Select(cm =>
                                           new IdCodeDto()
                                           {
                                               Id   = cm.Id,
                                               Code = cm.Code,
                                           })
                                       .ToArray()
               };
    }

    /// <summary>
    /// Mirrors GetIdsAndCodesById, keyed by Code instead of Id.
    /// </summary>
    public async Task<CampaignIdCodesOutputDto?> GetIdsAndCodesByCode(
        string code, CancellationToken ct)
    {
        var campaign = await GetQueryableForCampaign()
            .Where(c => c.Code == code)
            .Include(c => c.CampaignMechanics)
            .AsNoTracking()
            .SingleOrDefaultAsync(ct);

        if (campaign is null)
        {
            return null;
        }

        return new CampaignIdCodesOutputDto()
               {
                   Id    = campaign.Id,
                   Code  = campaign.Code,
                   Mechanics = campaign.CampaignMechanics.Select(cm =>
                                           new IdCodeDto()
                                           {
                                               Id   = cm.Id,
                                               Code = cm.Code,
                                           })
                                       .ToArray()
               };
    }

    /// <summary>
    /// A campaign whose DeletedAt is set counts as not existing.
    /// </summary>
    public async Task<bool> CheckExists(Guid campaignId)
    {
        return await _dbContext.Campaigns
                               .Where(x => x.Id == campaignId &&
                                           x.DeletedAt == null)
                               .CountAsync() >
               0;
    }

    /// <summary>
    /// Has no DeletedAt filter, so a soft-deleted campaign with this code still makes the result
    /// true.
    /// </summary>
    public async Task<bool> CheckExistsByCode(string code)
    {
        return await _dbContext.Campaigns.Where(x => x.Code == code)
                               .CountAsync() >
               0;
    }

    /// <summary>
    /// Runs QueryCampaigns through the pageable helper, maps each item to a DTO and carries over
    /// TotalCount from the helper's result.
    /// </summary>
    public async Task<PageableReadOnlyCollection<CampaignOutputDto>>
        GetPage(
            GetCampaignsPageRequest request,
            CancellationToken       ct = default)
    {
        var query = QueryCampaigns();
        var pageCollection = await query.ToPageableReadOnlyCollectionAsync(request, ct);

        var campaignsDtos = pageCollection.Items
            .Select(CampaignStorageEntityToDto)
            .ToImmutableArray();

        // The DTOs are enriched as one batch before being wrapped in the returned collection.
        await _kktListNameEnricher.Enrich(campaignsDtos);
        return new PageableReadOnlyCollection<CampaignOutputDto> { TotalCount = pageCollection.TotalCount, Items = campaignsDtos };
    }

    /// <summary>
    /// Keyset paging by Id: pass a null cursor for the first page, then the returned forward cursor
    /// for each next page; a null forward cursor means no more rows.
    /// </summary>
    public async Task<CampaignScrollingCollection> GetAll(
        int               pageSize,
        CampaignsCursor? cursor = null)
    {
        var query = QueryCampaigns();

        if (cursor is not null)
        {
            var lastId = cursor.LastId;
            // Keeps only Ids strictly greater than the last one returned, so no row repeats across
            // pages; this matches the ascending OrderBy on Id below.
            query = query.Where(c => c.Id.CompareTo(lastId) > 0);
        }

        // One extra row is fetched only to learn whether another page exists.
        var pageCollection = await query.OrderBy(c => c.Id).Take(pageSize + 1)
            .ToListAsync();

        CampaignsCursor? forwardCursor = null;
        if (pageCollection.Count() > pageSize)
        {
            // The cursor is the Id of the last row actually returned, not of the extra row. With
            // pageSize 10 and 11 rows loaded, it is the Id at index 9, and the next call starts
            // after it.
            var campaign = pageCollection[pageSize - 1];
            var lastId = campaign.Id;
            forwardCursor = new CampaignsCursor(lastId);
        }

        // The probe row is dropped, so at most pageSize DTOs are mapped and returned.
        var campaignDtos = pageCollection.Take(pageSize)
            .Select(CampaignStorageEntityToDto).ToImmutableArray();


        await _kktListNameEnricher.Enrich(campaignDtos);
        return new CampaignScrollingCollection(campaignDtos, forwardCursor);
    }

    /// <summary>
    /// Shared base for GetPage and GetAll: non-deleted campaigns with every navigation the DTO
    /// mapping reads, loaded untracked.
    /// </summary>
    private IQueryable<Campaign.Storage.Campaign> QueryCampaigns()
    {
        return _dbContext.Campaigns.NotDeleted()
                         .Include(x => x.CampaignMechanics)
                         .Include(x => x.PublisherCampaigns)
                         .Include(x => x.CampaignFacetGroups)
                         .ThenInclude(x => x.FacetGroup)
                         .Include(x => x.CampaignAcceptGroups)
                         .ThenInclude(x
                                          => x.AcceptGroup)
                         .Include(x => x.Brand)
                         .Include(x => x.Owner)
                         .Include(x => x.CampaignCampaignTags)
                         .ThenInclude(x => x.Tag)
                         .Include(x => x.CampaignAdditionalGroups)
                         .Include(x => x.OnlyForKktLists)
                         .Include(x => x.ExceptForKktLists)
                         .AsNoTracking()
                         .AsQueryable();
    }

    /// <summary>
    /// Returns the number of non-deleted campaigns found as the affected count and the number of
    /// distinct requested Ids as the total. For example, Ids [a, a, b] with only a found give (1,
    /// 2).
    /// </summary>
    public async Task<TotalAndAffectedCountDto> Update(
        IEnumerable<Guid>       ids,
        CampaignMassUpdateRequest request)
    {
        // Loaded with tracking, since the changes are persisted by the SaveChangesAsync call
        // below; AsSplitQuery issues separate queries for the two included collections.
        var campaigns = await _dbContext.Campaigns
                                        .NotDeleted()
                                        .Where(c => ids.Contains(c.Id))
                                        .Include(x => x.CampaignMechanics)
                                        .Include(x => x.PublisherCampaigns)
                                        .AsSplitQuery()
                                        .ToArrayAsync();

        if (campaigns.Length == 0)
        {
            // When nothing matches, no update runs, nothing is saved and no event is published.
            return new TotalAndAffectedCountDto(0, ids.Distinct().Count());
        }

        await ModifyCampaignEntitiesAsync(campaigns, request);
        await _dbContext.SaveChangesAsync();

        // The event is published with no properties set, and only after SaveChangesAsync above.
        if (request.IsFacetGroupChanged())
        {
            await _facetChangedPublisher.Publish(new FacetGroupChangedEvent());
        }

        // The affected count is the number of loaded campaigns, not the number of rows whose
        // values actually changed.
        return new TotalAndAffectedCountDto(campaigns.Length,
                                            ids.Distinct().Count());
    }

    /// <summary>
    /// Applies the request to the tracked campaigns through MassUpdateAsync (CampaignManager.MassUpdate.cs).
    /// </summary>
    private Task ModifyCampaignEntitiesAsync(
        IEnumerable<Campaign.Storage.Campaign> campaigns, CampaignMassUpdateRequest request)
        => MassUpdateAsync(campaigns.Select(c => c.Id).ToArray(), request);

    /// <summary>
    /// Creates one new tag per name, each with a fresh Guid and its own UtcNow timestamp. Duplicate
    /// names are not merged, and an empty input gives an empty list.
    /// </summary>
    private List<CampaignTag> CreateCampaignTags(
        IEnumerable<string> names)
    {
        var campaignTags = new List<CampaignTag>();
        foreach (var name in names)
        {
            var campaignTag = new CampaignTag()
                              {
                                  Id        = Guid.NewGuid(),
                                  CreatedAt = DateTime.UtcNow,
                                  Name      = name
                              };

            campaignTags.Add(campaignTag);
        }
        return campaignTags;
    }

    /// <summary>
    /// Builds one link row per tag in input order, setting both the foreign key and the Tag
    /// navigation so the context can relate the new tag and the link.
    /// </summary>
    private List<CampaignCampaignTag> CreateCampaignCampaignTags(
        List<CampaignTag> campaignTags, Guid campaignId)
    {
        var campaignCampaignTags = new List<CampaignCampaignTag>();

        foreach (var tag in campaignTags)
        {
            campaignCampaignTags.Add(new CampaignCampaignTag()
                                     {
                                         CampaignId      = campaignId,
                                         CampaignTagId   = tag.Id,
                                         Tag             = tag,
                                         CreatedAt       = DateTime.UtcNow
                                     });
        }
        return campaignCampaignTags;
    }

    /// <summary>
    /// Soft-deletes a campaign by stamping DeletedAt and UpdatedAt rather than removing rows, and
    /// throws NotFoundException when GetQueryableForCampaign yields no campaign with this Id.
    /// </summary>
    public async Task Delete(Guid campaignId)
    {
        // Timestamps are taken once so every row touched here shares the same instant; the
        // campaign columns use DateTime and the group columns use DateTimeOffset, which is why
        // both are captured.
        var utcNow      = DateTime.UtcNow;
        var utcNowOffset = DateTimeOffset.UtcNow;

        // Loaded without AsNoTracking, so the property changes below are what SaveChangesAsync
        // writes.
        var campaign = await GetQueryableForCampaign()
            .Include(x => x.CampaignFacetGroups)
            .ThenInclude(x => x.FacetGroup)
            .ThenInclude(x => x.FacetGroupFacets)
            .Where(x => x.Id == campaignId)
            .SingleOrDefaultAsync()
            ?? throw new Core.Exceptions.NotFoundException();

        campaign.DeletedAt = utcNow;
        campaign.UpdatedAt = utcNow;

        // каскадное удаление
        if (campaign.CampaignGroup != null)
        {
            campaign.CampaignGroup.DeletedAt = utcNowOffset;
            campaign.CampaignGroup.UpdatedAt = utcNowOffset;
            if (campaign.CampaignGroup.CampaignGroupItems != null)
            {
                foreach (var item in campaign.CampaignGroup.CampaignGroupItems)
                {
                    item.DeletedAt = utcNowOffset;
                    item.UpdatedAt = utcNowOffset;
                }
            }
        }
        // Additional groups are stamped as deleted whether or not the campaign belongs to a
        // campaign group.
        if (campaign.CampaignAdditionalGroups != null)
        {
            foreach (var item in campaign.CampaignAdditionalGroups)
            {
                item.DeletedAt = utcNowOffset;
                item.UpdatedAt = utcNowOffset;
            }
        }

        // The campaign and all cascaded rows are written in a single save.
        await _dbContext.SaveChangesAsync();
    }

    private readonly IMediator _mediator;
    /// <summary>
    /// The shared context: queries here read through it, and Update and Delete persist changes with
    /// its SaveChangesAsync.
    /// </summary>
    private readonly CampaignDbContext _dbContext;
    private readonly IValidator<CampaignDto> _dtoValidator;
    private readonly IValidator<CampaignDtoFacetGroup> _facetGroupValidator;
    private readonly IValidator<CampaignOutputDto> _outputDtoValidator;
    private readonly IJsonObjectConverter<FacetCriteria>
        _facetGroupCriteriaConverter;

    private readonly IJsonObjectConverter<AdditionalCampaignCriteria>
        _additionalCampaignCriteriaConverter;

    private readonly IJsonObjectConverter<Dictionary<string, object>>
        _dictionaryConverter;

    private readonly IJsonObjectConverter<Dictionary<string, CampaignImage>>
        _imagesDictionaryConverter;

    private readonly IJsonObjectConverter<Mechanics.MechanicsDefinition>
        _mechanicsDefinitionConverter;

    /// <summary>
    /// Used by Update only after SaveChangesAsync has succeeded and only when the request changes a
    /// facet group.
    /// </summary>
    private readonly IBusPublisher<FacetGroupChangedEvent>
        _facetChangedPublisher;

    /// <summary>
    /// Fills data into output DTOs after mapping; every read method that returns full campaign DTOs
    /// calls it before returning.
    /// </summary>
    private readonly CampaignKktListNameEnricher _kktListNameEnricher;
    private readonly CampaignEntityAudit _campaignAudit;
    private readonly ILogger<CampaignManager> _logger;
    private readonly IJsonObjectConverter<GroupCampaignRestrictions>
        _groupCampaignRestrictionsConverter;

    // Read by CampaignManager.GeoFilters.cs under these names.
    private readonly ICampaignRepository campaignRepository;
    private readonly ICampaignMechanicsCalculator campaignMechanicsCalculator;
    private readonly ICampaignGeoFiltersCalculator campaignGeoFiltersCalculator;
    private readonly ICampaignSaver campaignSaver;
}
