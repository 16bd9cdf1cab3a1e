/*
 * Converts campaign mechanics between their stored form and their DTO form, and prepares loaded
 * campaigns for use. GetQueryableForCampaign eager-loads a campaign's related collections.
 * FilterDeletedEntities and SortFacetsAndPublishers then prune and reorder those collections in
 * memory. GetMechanicsWithDefinition deserializes a stored mechanics row, and GetMechanicsDto
 * passes the pair to MechanicsDefinitionToDto. The facet-group helpers build version snapshots and
 * publish them as change events.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Audit.Core;
using Campaign.Contracts;
using Campaign.Management.Campaigns.Mechanics;
using Campaign.Storage;
using Core.Contracts.Http;
using Core.Contracts.Pagination;
using Core.Exceptions.Http;
using Core.RabbitMqTransport;
using Core.Storage.EntityFrameworkCore;
using Google.Api;
using Microsoft.EntityFrameworkCore;
using Platform.Receipts.Contracts;
using CampaignBrandDtoV2 = Campaign.Management.Contracts.CampaignBrandDtoV2;
using IdNameDto = Core.Contracts.Http.IdNameDto;
using Core.Contracts;
using Core.Extensions;
using Core.Serialization;

namespace Campaign.Management.Campaigns;

public partial class CampaignManager : ICampaignManager
{
    /// <summary>
    /// Joins identity fields from the stored mechanics row with the settings from its deserialized
    /// definition. Every constraint is wrapped in a BoxedValueDto even when its value is null, so a
    /// DTO built here never has an absent constraint box once Constraints exists.
    /// </summary>
    private static CampaignDtoMechanicsDefinition MechanicsDefinitionToDto(
        CampaignMechanics campaignMechanics,
        MechanicsDefinition mechanicsDefinition)
    {
        var dto = new CampaignDtoMechanicsDefinition
        {
            Id = campaignMechanics.Id,
            Code = campaignMechanics.Code,
            Name = campaignMechanics.Name,
            IsDefault = campaignMechanics.IsDefault,
            
            Type = mechanicsDefinition.Type,
            RewardRoundingStrategy = mechanicsDefinition.RewardRoundingStrategy,
            StageGoalType = mechanicsDefinition.StageGoalType,
            StageRewardType = mechanicsDefinition.StageRewardType
        };

        // Each stage's goal and reward are copied unchanged; an empty stage list gives an empty
        // list, not null.
        dto.Stages = mechanicsDefinition.Stages
            .Select(x => new CampaignDtoStage
            {
                Goal = x.Goal,
                Reward = x.Reward
            })
            .ToImmutableList();

        // A null Constraints object stays null instead of becoming a set of boxes holding nulls.
        dto.Constraints = mechanicsDefinition.Constraints is null
            ? null
            : new CampaignDtoMechanicsConstraints
            {
                MinPrice = new BoxedValueDto<long?>(mechanicsDefinition.Constraints.MinPrice),
                MinAmountForProgress = new BoxedValueDto<long?>(mechanicsDefinition.Constraints.MinAmountForProgress),
                MaxAmount = new BoxedValueDto<long?>(mechanicsDefinition.Constraints.MaxAmount),
                MaxAmountForProgress = new BoxedValueDto<long?>(mechanicsDefinition.Constraints.MaxAmountForProgress),
                MaxTrackReward = new BoxedValueDto<long?>(mechanicsDefinition.Constraints.MaxTrackReward),
                MaxConsiderableAmountForReceipt =
                    new BoxedValueDto<long?>(mechanicsDefinition.Constraints.MaxConsiderableAmountForReceipt),
                MaxConsiderableProgressAmountForReceipt =
                    new BoxedValueDto<long?>(mechanicsDefinition.Constraints.MaxConsiderableProgressAmountForReceipt),
                MaxConsiderableObjectsCountForReceipt =
                    new BoxedValueDto<long?>(mechanicsDefinition.Constraints.MaxConsiderableObjectsCountForReceipt),
                MaxConsiderableProgressObjectsCountForReceipt =
                    new BoxedValueDto<long?>(
                        mechanicsDefinition.Constraints.MaxConsiderableProgressObjectsCountForReceipt),
                MaxTracksCount = new BoxedValueDto<int?>(mechanicsDefinition.Constraints.MaxTracksCount),
                MaxRewardForOneBuyerAddress =
                    new BoxedValueDto<long?>(mechanicsDefinition.Constraints.MaxRewardForOneBuyerAddress),
                MaxTracksCountForPeriod = new BoxedValueDto<MaxTracksCountForPeriod>(
                    mechanicsDefinition.Constraints.MaxTracksCountForPeriod)
            };

        return dto;
    }

    /// <summary>
    /// The reverse of MechanicsDefinitionToDto. Missing enum settings fall back to the enum's
    /// default value instead of failing, so callers that need them set must check before calling.
    /// </summary>
    internal static MechanicsDefinition MechanicsDtoToMechanicsDefinition(CampaignDtoMechanicsDefinition dto, IEnumerable<string> rewardableCodes)
    {
        var mechanicsDefinition = new MechanicsDefinition
        {
            Type = dto.Type.GetValueOrDefault(),
            RewardRoundingStrategy = dto.RewardRoundingStrategy.GetValueOrDefault(),
            StageGoalType = dto.StageGoalType.GetValueOrDefault(),
            StageRewardType = dto.StageRewardType.GetValueOrDefault()
        };

        // A null stage list becomes an empty one. Each goal is rounded to two decimals, so 10.456
        // is stored as 10.46, and a missing reward becomes 0.
        mechanicsDefinition.Stages = (dto.Stages ?? []).Select(y => new CampaignStage
            {
                Goal = Math.Round(y.Goal.GetValueOrDefault(), 2),
                Reward = y.Reward.GetValueOrDefault()
            })
            .ToImmutableList();

        // Both an absent box and a box holding null map to a null constraint, so the two cases
        // can't be told apart after conversion.
        mechanicsDefinition.Constraints = dto.Constraints is null
            ? null
            : new MechanicsDefinitionConstraints
            {
                MinPrice = dto.Constraints.MinPrice?.Value,
                MinAmountForProgress = dto.Constraints.MinAmountForProgress?.Value,
                MaxAmount = dto.Constraints.MaxAmount?.Value,
                MaxAmountForProgress = dto.Constraints.MaxAmountForProgress?.Value,
                MaxTrackReward = dto.Constraints.MaxTrackReward?.Value,
                MaxTracksCount = dto.Constraints.MaxTracksCount?.Value,
                MaxConsiderableAmountForReceipt = dto.Constraints.MaxConsiderableAmountForReceipt?.Value,
                MaxConsiderableProgressAmountForReceipt =
                    dto.Constraints.MaxConsiderableProgressAmountForReceipt?.Value,
                MaxConsiderableObjectsCountForReceipt = dto.Constraints.MaxConsiderableObjectsCountForReceipt?.Value,
                MaxConsiderableProgressObjectsCountForReceipt =
                    dto.Constraints.MaxConsiderableProgressObjectsCountForReceipt?.Value,
                MaxRewardForOneBuyerAddress = dto.Constraints.MaxRewardForOneBuyerAddress?.Value,
                MaxTracksCountForPeriod = dto.Constraints.MaxTracksCountForPeriod?.Value
            };

        // A null code sequence leaves the property null rather than an empty list.
        mechanicsDefinition.RewardableCampaignProductCodes = rewardableCodes?.ToImmutableList();
        return mechanicsDefinition;
    }

    /// <summary>
    /// Gives facet groups and the facets inside each group a stable oldest-first order, and
    /// publisher links a newest-first order. Id breaks ties where CreatedAt is equal. Both the
    /// facet-group and publisher collections must be non-null here, but a null facet list inside a
    /// group stays null.
    /// </summary>
    private void SortFacetsAndPublishers(Storage.Campaign campaign)
    {
        campaign.CampaignFacetGroups = campaign.CampaignFacetGroups
            .OrderBy(x => x.CreatedAt)
            .ThenBy(x => x.Id)
            .ToImmutableList();
        campaign.CampaignFacetGroups.ForAll(x => x.FacetGroup.FacetGroupFacets = x.FacetGroup.FacetGroupFacets?
            .OrderBy(y => y.CreatedAt)
            .ThenBy(y => y.Id)
            .ToImmutableList());

        campaign.PublisherCampaigns = campaign.PublisherCampaigns
            .OrderByDescending(x => x.CreatedAt)
            .ThenBy(x => x.Id)
            .ToImmutableList();
    }
    
    /// <summary>
    /// Base query for loading campaigns with their mechanics, publishers, facet groups, lists,
    /// owner, brand, accept groups, tags and campaign group. The includes apply no filter, so
    /// soft-deleted children are still loaded. FilterDeletedEntities removes them afterwards.
    /// </summary>
    private IQueryable<Storage.Campaign> GetQueryableForCampaign() => _dbContext.Campaigns
        .Include(x => x.CampaignMechanics)
        .Include(x => x.PublisherCampaigns)
        .Include(x => x.CampaignAdditionalGroups)
        .Include(x => x.CampaignFacetGroups)
        .ThenInclude(x => x.FacetGroup)
        .Include(o => o.OnlyForKktLists)
        .Include(o => o.ExceptForKktLists)
        .Include(x => x.Owner)
        .Include(x => x.Brand)
        .Include(x => x.CampaignAcceptGroups)
        .ThenInclude(x => x.AcceptGroup)
        .Include(x => x.CampaignCampaignTags)
        .ThenInclude(x => x.Tag)
        .Include(x => x.CampaignGroup)
        .ThenInclude(x => x.CampaignGroupItems)
        .NotDeleted();
    
    /// <summary>
    /// Drops soft-deleted children in memory, that is, rows with a non-null DeletedAt. Collections
    /// that are null stay null.
    /// </summary>
    private static void FilterDeletedEntities(Storage.Campaign campaign)
    {
        Check.NotNull(campaign, nameof(campaign));
        campaign.CampaignMechanics = campaign.CampaignMechanics?
            .Where(x => x.DeletedAt == null)
            .ToImmutableList();
        
        // A facet-group link is kept only if both the link and its facet group are live. Each link
        // therefore needs its FacetGroup loaded, as GetQueryableForCampaign does.
        campaign.CampaignFacetGroups = campaign.CampaignFacetGroups?
            .Where(x => x.DeletedAt == null && x.FacetGroup.DeletedAt == null)
            .ToImmutableList();

        campaign.PublisherCampaigns = campaign.PublisherCampaigns?
            .Where(x => x.DeletedAt == null)
            .ToImmutableList();

        // Runs after the link filter, so facets are pruned only in groups that survived.
        foreach (var campaignFacetGroup in campaign?.CampaignFacetGroups ?? ImmutableList<CampaignFacetGroup>.Empty)
        {
            if (campaignFacetGroup.FacetGroup?.FacetGroupFacets is not null)
            {
                campaignFacetGroup.FacetGroup.FacetGroupFacets =
                    campaignFacetGroup.FacetGroup.FacetGroupFacets?
                        .Where(x => x.DeletedAt == null)
                        .ToImmutableList();
            }
        }
    }

    /// <summary>
    /// Packs the before and after versions into one event. The returned task is the publish itself,
    /// so callers must await it for the send to complete.
    /// </summary>
    private Task PublishFacetGroupChanged(Campaign.Contracts.FacetGroupVersion oldValue, Campaign.Contracts.FacetGroupVersion newValue)
    {
        var evt = new FacetGroupChangedEvent(oldValue, newValue);
        return _facetChangedPublisher.Publish(evt);
    }

    /// <summary>
    /// Snapshots a facet-group link as its id plus its deserialized criteria. A null criteria value
    /// stays null and is not passed to the converter.
    /// </summary>
    private Campaign.Contracts.FacetGroupVersion CreateFacetGroupVersion(CampaignFacetGroup facetGroup)
    {
        return new Campaign.Contracts.FacetGroupVersion
        {
            FacetGroupId = facetGroup.FacetGroupId,
            FacetCriteria = facetGroup.FacetCriteria != null ? _facetGroupCriteriaConverter.Deserialize(facetGroup.FacetCriteria) : null
        };
    }

    /// <summary>
    /// Returns the single live accept group whose group is also live, or null when the input is
    /// null or no link matches. SingleOrDefault throws InvalidOperationException if more than one
    /// link matches.
    /// </summary>
    private Core.Contracts.Http.IdNameDto? TryGetAcceptGroup(IEnumerable<CampaignAcceptGroup>? campaignAcceptGroups)
    {
        var campaignAcceptGroup = campaignAcceptGroups?.SingleOrDefault(x => x.DeletedAt == null && x.AcceptGroup != null && x.AcceptGroup.DeletedAt == null);
        if (campaignAcceptGroup is null)
        {
            return null;
        }

        return new IdNameDto {Id = campaignAcceptGroup.AcceptGroup.Id, Name = campaignAcceptGroup.AcceptGroup.Name};
    }

    /// <summary>
    /// Pairs the stored row with its deserialized definition so both can be passed on together to
    /// GetMechanicsDto.
    /// </summary>
    private (CampaignMechanics CampaignMechanics, MechanicsDefinition Definition) GetMechanicsWithDefinition(CampaignMechanics mechanics)
    {
        var definition = DeserializeCampaignMechanics(mechanics);

        return (mechanics, definition);
    }

    private CampaignDtoMechanicsDefinition GetMechanicsDto((CampaignMechanics CampaignMechanics, MechanicsDefinition Definition) mechanicsWithDefinition)
    {
        return MechanicsDefinitionToDto(mechanicsWithDefinition.CampaignMechanics, mechanicsWithDefinition.Definition);
    }
}
