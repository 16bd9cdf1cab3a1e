/*
 * Creates a new campaign from a request DTO, stores it with its dependent rows and returns the
 * stored result. The request is validated first, then one campaign id is generated and used as the
 * foreign key for every child row built in memory: facet groups, additional groups, group-campaign
 * links, publishers, tags, mechanics, KKT lists and an accept group, depending on the campaign
 * type and object type. All entities go into the shared database context and are written by a
 * single save. Facet group change events are published only after that save, and the result is
 * read back through Get.
 */
namespace Campaign.Management.Campaigns;

using Core.Serialization;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using Newtonsoft.Json;
using Contracts;
using Core.Extensions;
using Core.Contracts.Http;
using Core.Exceptions;
using Storage;
using Validation;
using System.Collections.Immutable;

public partial class CampaignManager : ICampaignManager
{
    /// <summary>
    /// Returns the campaign as Get reads it after the save, not the object built here.
    /// </summary>
    public async Task<CampaignOutputDto> Create(CampaignDto request)
    {
        // Validation runs before any entity is built or added, so a failed check throws and
        // nothing reaches the context.
        await _dtoValidator.ValidateAndThrowAsync(request);
        // Sends the included and excluded retailer group ids through the mediator, also before any
        // entity exists.
        await _mediator.Send(new ValidateRetailersGroups.Command(request.IncludeRetailersGroupsIds, request.ExcludeRetailersGroupsIds));

        // Generated up front so every child row can reference the campaign before anything is
        // saved.
        var campaignId = Guid.NewGuid();
        // Both clocks are read once, so the rows built below share timestamps. Facet groups,
        // publishers and the campaign use the DateTime value, while additional and group rows use
        // the DateTimeOffset value.
        var utcNow = DateTime.UtcNow;
        var utcNowOffset = DateTimeOffset.UtcNow;

        var facetGroups = ImmutableList<CampaignFacetGroup>.Empty;
        var additionalGroups = ImmutableList<CampaignAdditionalGroup>.Empty;
        // Facet groups are built only for standard product campaigns. Receipt, additional and
        // group campaigns, and VisibleOnly ones, keep the empty list; the same condition guards
        // publishing after the save.
        if (request.Type != CampaignType.VisibleOnly
            && request.ObjectType != CampaignObjectType.Receipt
            && request.ObjectType != CampaignObjectType.AdditionalCampaign
            && request.ObjectType != CampaignObjectType.GroupCampaign)
        {
            // Every facet group is validated before any is mapped; the first invalid one throws.
            foreach (var facetGroup in request.FacetGroups.Items)
                await _facetGroupValidator.ValidateAndThrowAsync(facetGroup);

            // Each item gets two fresh ids, one for the link row and one for its FacetGroup. The
            // product code is copied to both, and RemainingVolume starts empty.
            facetGroups = request.FacetGroups.Items.Select(x =>
                new CampaignFacetGroup
                {
                    Id = Guid.NewGuid(),
                    CampaignId = campaignId,
                    Code = x.CampaignProductCode,
                    CreatedAt = utcNow,
                    UpdatedAt = utcNow,
                    FacetCriteria = x.FacetCriteria is null ? null : _facetGroupCriteriaConverter.Serialize(x.FacetCriteria),
                    IncludeClassIds = x.IncludeClassIds?.ToArray(),
                    ExcludeClassIds = x.ExcludeClassIds?.ToArray(),
                    FacetGroup = new FacetGroup
                    {
                        Id = Guid.NewGuid(),
                        Code = x.CampaignProductCode,
                        CampaignProductName = x.CampaignProductName,
                        Name = x.Name,
                        Description = x.Description,
                        CreatedAt = utcNow,
                        UpdatedAt = utcNow,
                        UnitOfMeasure = x.UnitOfMeasure,
                        RemainingVolume = null,
                        IsRewardable = x.IsRewardable,
                        NomenclatureGroupCode = x.NomenclatureGroupCode
                    }
                }
            ).ToImmutableList();
        }

        // Only AdditionalCampaign objects get additional groups, and each starts with IsAccepted
        // at its default value.
        if (request.Type != CampaignType.VisibleOnly && request.ObjectType == CampaignObjectType.AdditionalCampaign)
        {
            additionalGroups = request.AdditionalCampaignGroups.Items.Select(x =>
                new CampaignAdditionalGroup()
                {
                    Id = Guid.NewGuid(),
                    CampaignId = campaignId,
                    Code = x.CampaignProductCode,
                    Criteria = x.Criteria == null ? null : _additionalCampaignCriteriaConverter.Serialize(x.Criteria),
                    CampaignProductName = x.CampaignProductName,
                    IsAccepted = default,
                    CreatedAt = utcNowOffset,
                    UnitOfMeasure = x.UnitOfMeasure!,
                    IsRewardable = x.IsRewardable,
                    Name = x.Name,
                    NomenclatureGroupCode = x.NomenclatureGroupCode
                }).ToImmutableList();
        }

        // The group validator checks the whole request before any group rows are added to the
        // context.
        if (request.Type != CampaignType.VisibleOnly && request.ObjectType == CampaignObjectType.GroupCampaign)
        {
            var validator = new CampaignGroupValidator(null, _dbContext);
            await validator.ValidateAndThrowAsync(request);

            // Loads the soft-deleted items of the listed child campaigns, so they can be revived
            // instead of duplicated.
            var allGroupItems = await _dbContext.CampaignGroupItems
                .Where(x => request.GroupCampaign!.ChildrenCampaignIds.Contains(x.CampaignId) && x.DeletedAt != null)
                .ToListAsync();

            // Child campaign ids that already have a soft-deleted item; the loop below skips
            // these so each child ends up with exactly one item.
            var deletedIds = allGroupItems.Select(x => x.CampaignId).ToHashSet();

            var campaignGroupId = Guid.NewGuid();

            var campaignGroup = new Storage.CampaignGroup
            {
                Id = campaignGroupId,
                CampaignId = campaignId,
                RestrictionsDefinition = _groupCampaignRestrictionsConverter.Serialize(request.GroupCampaign!.Restrictions),
                CreatedAt = utcNowOffset,
                UpdatedAt = utcNowOffset,
                DeletedAt = null
            };

            // Added before the items so they can reference it as a tracked entity.
            await _dbContext.CampaignGroups.AddAsync(campaignGroup);

            // Revived items are moved to the new group and their deletion mark is cleared.
            foreach (var campaignGroupItem in allGroupItems)
            {
                campaignGroupItem.CampaignGroup = campaignGroup;
                campaignGroupItem.UpdatedAt = utcNowOffset;
                campaignGroupItem.DeletedAt = null;
            }

            // Only children without a revived item get a new row. Example: children [A, B] with a
            // deleted item for A revives A's row and adds one new row for B.
            foreach (var childCampaignId in request.GroupCampaign.ChildrenCampaignIds.Where(x => !deletedIds.Contains(x)))
            {
                var campaignGroupItem = new Storage.CampaignGroupItem
                {
                    Id = Guid.NewGuid(),
                    CampaignId = childCampaignId,
                    CampaignGroup = campaignGroup,
                    CreatedAt = utcNowOffset,
                    UpdatedAt = utcNowOffset,
                    DeletedAt = null
                };
                await _dbContext.CampaignGroupItems.AddAsync(campaignGroupItem);
            }
        }

        // A request without publisher ids yields an empty list, so the later AddRangeAsync adds
        // nothing.
        var publishers = request.PublisherIds?.Items.Select(x => new PublisherCampaign()
        {
            Id = Guid.NewGuid(),
            CreatedAt = utcNow,
            CampaignId = campaignId,
            PublisherId = x,
        }).ToImmutableList() ?? ImmutableList<PublisherCampaign>.Empty;

        // Tag names are trimmed and lower-cased before lookup, so " Sale" and "sale" match the
        // same stored tag. Duplicate names in the request are removed.
        var formedNames = request.Tags?.Select(x => x.Trim().ToLowerInvariant()).Distinct().ToImmutableList() ?? ImmutableList<string>.Empty;
        // Looks up stored tags by the normalised names.
        var existedTags = _dbContext.CampaignTags.Where(x => formedNames.Contains(x.Name)).ToImmutableList();

        List<string> existedTagNames = existedTags.Select(x => x.Name).ToList();

        // Names with no stored match become new tags. Example: request tags [" Sale", "sale",
        // "New"] normalise to ["sale", "new"]; if "sale" is stored, only "new" is created, and two
        // link rows follow.
        var tagNames = formedNames.Where(x => !existedTagNames.Contains(x));
        var tags = tagNames.Select(x => new CampaignTag()
        {
            Id = Guid.NewGuid(),
            CreatedAt = DateTime.UtcNow,
            Name = x.Trim().ToLowerInvariant()
        }).ToImmutableList();

        // Each link row joins the campaign to a new or existing tag. The same list is also set on
        // the campaign and added to its set before the save.
        var campaignTags = tags
            .Select(t => new CampaignCampaignTag
            {
                CampaignId = campaignId,
                CampaignTagId = t.Id
            }).Concat(existedTags
            .Select(t => new CampaignCampaignTag
            {
                CampaignId = campaignId,
                CampaignTagId = t.Id
            })
        ).ToImmutableList();

        // Nullable request fields fall back to defaults: Status Draft, Budget 0, IsAvailableForAll
        // true, the enums' default values, and empty arrays for the retailer lists. The currency
        // is upper-cased and retail names are trimmed.
        var campaign = new Storage.Campaign()
        {
            Id = campaignId,
            Type = request.Type ?? default,
            ObjectType = request.ObjectType ?? default,
            CreatedAt = utcNow,
            UpdatedAt = utcNow,
            Code = request.Code!,
            Currency = request.Currency?.ToUpperInvariant(),
            Status = request.Status ?? CampaignStatus.Draft,
            StartedAt = request.StartedAt?.Date ?? DateTime.MinValue.Date,
            FinishedAt = request.FinishedAt?.Date ?? DateTime.MinValue.Date,
            ProductsTitle = request.ProductsTitle!,
            ProductsDescription = request.ProductsDescription!,
            Name = request.Name!,
            Description = request.Description!,
            Budget = request.Budget ?? 0,
            Images = request.Images != null ? _imagesDictionaryConverter.Serialize(request.Images!) : null,
            IsAvailableForAll = request.IsAvailableForAll ?? true,
            MarkupTags = request.MarkupTags != null ? _dictionaryConverter.Serialize(request.MarkupTags!.ToDictionary(pair => pair.Key, pair => pair.Value)) : null,
            OwnerId = request.Owner?.Id,
            BrandId = request.Brand?.Id,
            AdditionalValidators = request.AdditionalValidators?.ToArray()!,
            TaxationTypes = request.TaxationTypes?.ToArray()!,
            CampaignCampaignTags = campaignTags,
            SwitchPeriod = request.SwitchPeriod,
            MechanicsSwitchDefinition = request.MechanicsSwitchDefinition != null ? JsonConvert.SerializeObject(request.MechanicsSwitchDefinition) : null,
            AdditionalRewards = request.AdditionalRewards != null ? JsonConvert.SerializeObject(request.AdditionalRewards) : null,
            Constraints = request.Constraints,
            IncludeRetailerIds = request.IncludeRetailerIds?.ToArray() ?? [],
            ExcludeRetailerIds = request.ExcludeRetailerIds?.ToArray() ?? [],
            IncludeRetailNames = request.IncludeRetailNames?.Select(rn => rn.Trim())?.ToArray() ?? [],
            ExcludeRetailNames = request.ExcludeRetailNames?.Select(rn => rn.Trim())?.ToArray() ?? [],
            IncludeRetailersGroupsIds = request.IncludeRetailersGroupsIds?.ToArray() ?? [],
            ExcludeRetailersGroupsIds = request.ExcludeRetailersGroupsIds?.ToArray() ?? []
        };

        // VisibleOnly campaigns get no mechanics, INN or KKT restrictions and no accept group.
        if (request.Type != CampaignType.VisibleOnly)
        {
            // Collects the distinct codes marked rewardable in both facet and additional groups.
            // Example: facet A rewardable and B not, additional A and C rewardable, gives [A, C].
            var rewardableCodes = (request.FacetGroups?.Items.Where(x => x.IsRewardable).Select(x => x.CampaignProductCode) ?? ArraySegment<string>.Empty)
                .Concat(request.AdditionalCampaignGroups?.Items.Where(x => x.IsRewardable).Select(x => x.CampaignProductCode) ?? ArraySegment<string>.Empty)
                .Distinct()
                .ToArray();

            // Builds one mechanic per request mechanic. The ids, type and serialized DTO are set
            // after the conversion, so they replace whatever it set.
            campaign.CampaignMechanics = request.Mechanics.Select(md =>
            {
                var mechanics = MechanicsDtoToCampaignMechanics(md, rewardableCodes);
                mechanics.Id = Guid.NewGuid();
                mechanics.CampaignId = campaignId;
                mechanics.Type = md.Type!.Value;
                mechanics.Attributes = JsonConvert.SerializeObject(md);
                // A mechanic keeps only codes that are rewardable campaign-wide. With [A, C] as
                // above, its codes [A, B, A] become [A].
                mechanics.RewardableProductCodes = md.RewardableProductCodes != null
                    ? md.RewardableProductCodes
                        .Where(code => rewardableCodes.Contains(code))
                        .Distinct()
                        .ToArray()
                    : [];
                mechanics.RewardRewardingStrategyId = md.RewardRewardingStrategyId;
                mechanics.AwardRewardingStrategyId = md.AwardRewardingStrategyId;
                return mechanics;
            }).ToImmutableArray();

            // A null INN list stays null, while an empty one becomes an empty collection.
            campaign.OnlyForInns = request.OnlyForInns != null ? [.. request.OnlyForInns] : null;

            campaign.ExceptForInns = request.ExceptForInns != null ? [.. request.ExceptForInns] : null;

            // Null entries and entries with an empty Guid are dropped. A null request list leaves
            // the property null.
            campaign.OnlyForKktLists = request.OnlyForKktLists?
                .Where(o => o != null && o.Id != Guid.Empty)
                .Select(o => new CampaignKktList
                {
                    KktListId = o.Id,
                    CreatedAt = DateTime.UtcNow
                }).ToList();

            campaign.ExceptForKktLists = request.ExceptForKktLists?
                .Where(o => o != null && o.Id != Guid.Empty)
                .Select(o => new ExceptedCampaignKktList
                {
                    KktListId = o.Id,
                    CreatedAt = DateTime.UtcNow
                }).ToList();
            // The accept group link is added straight to the context and references the campaign
            // by id.
            if (request.AcceptGroup is not null)
            {
                var acceptGroupEntity = new CampaignAcceptGroup
                {
                    Id = Guid.NewGuid(),
                    CreatedAt = utcNow,
                    AcceptGroupId = request.AcceptGroup.Id,
                    CampaignId = campaign.Id
                };

                await _dbContext.CampaignAcceptGroups.AddAsync(acceptGroupEntity);
            }
        }

        // All new entities are added first and written by a single SaveChangesAsync, so a failure
        // of that save leaves none of them stored.
        await _dbContext.CampaignFacetGroups.AddRangeAsync(facetGroups);
        // Empty lists from skipped branches add nothing.
        await _dbContext.CampaignAdditionalGroups.AddRangeAsync(additionalGroups);
        await _dbContext.PublisherCampaigns.AddRangeAsync(publishers);
        await _dbContext.Campaigns.AddAsync(campaign);
        await _dbContext.CampaignTags.AddRangeAsync(tags);
        await _dbContext.CampaignCampaignTags.AddRangeAsync(campaignTags);

        // Only this call writes to the database, and it also stores the group rows and the accept
        // group added earlier.
        await _dbContext.SaveChangesAsync();

        if (request.Type != CampaignType.VisibleOnly && request.ObjectType != CampaignObjectType.Receipt
                && request.ObjectType != CampaignObjectType.AdditionalCampaign && request.ObjectType != CampaignObjectType.GroupCampaign)
        {
            // Iterates the campaign's facet group navigation, which the context fills from the
            // facet groups added above with the same campaign id. Each group is published as a new
            // version, with null passed as its first argument.
            foreach (var facetGroup in campaign.CampaignFacetGroups)
                await PublishFacetGroupChanged(null, CreateFacetGroupVersion(facetGroup));
        }

        // The result is read back, so it reflects the stored values rather than the request.
        return await Get(campaign.Id);
    }
}
