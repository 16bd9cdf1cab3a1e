/*
 * Maps a stored campaign entity and its loaded child collections into a CampaignOutputDto, in a
 * short head form and a full form. Both forms drop child rows whose DeletedAt is set and turn
 * stored text columns into typed values through injected converters or JsonConvert. Each surviving
 * mechanics row passes through DeserializeCampaignMechanics and then MechanicsDefinitionToDto, so
 * a bad mechanics row makes the whole mapping throw. The full form then marks facet groups and
 * additional groups as rewardable when their product code is listed by the first mechanics
 * definition.
 */
using System.Collections.Immutable;

using Campaign.Management.Campaigns.Mechanics;

using Campaign.Storage;

using Core.Contracts;
using Core.Contracts.Http;
using Core.Extensions;
using Core.Serialization;
using Core.Storage;
using Core.Storage.EntityFrameworkCore;

using Campaign.Contracts;

using MediatR;

using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json;

using AdditionalRewards = Campaign.Storage.AdditionalRewards;
using CampaignMechanicsSwitching = Campaign.Storage.CampaignMechanicsSwitching;

namespace Campaign.Management.Campaigns
{
    public partial class CampaignManager : ICampaignManager
    {
        /// <summary>
        /// Builds the summary form. Facet groups carry only TotalCount and no items, while
        /// publisher ids carry both a count and the ids. Description, images, markup tags, INN and
        /// KKT filters, retailer filters and group data are not assigned here. CampaignMechanics,
        /// CampaignFacetGroups, PublisherCampaigns and TaxationTypes are read without
        /// null-conditional operators, so they must be non-null on the entity.
        /// </summary>
        private CampaignOutputDto CampaignStorageEntityToHeadDto(Campaign.Storage.Campaign campaign)
        {
            // Count and Items for publishers use the same DeletedAt filter, so they agree. For
            // example, three publisher links with one deleted give TotalCount 2 and two ids. Tags
            // maps a null link or a null Tag to a null entry rather than skipping it, so Tags
            // keeps one entry per link. A null switch or rewards column gives null, and malformed
            // JSON makes JsonConvert throw.
            return new CampaignOutputDto
            {
                Id = campaign.Id,
                Type = campaign.Type,
                ObjectType = campaign.ObjectType,
                Code = campaign.Code,
                Name = campaign.Name,
                ProductsTitle = campaign.ProductsTitle,
                Currency = campaign.Currency,
                Mechanics = campaign.CampaignMechanics
                    .Where(x => x.DeletedAt == null)
                    .Select(mechanics =>
                    {
                        // The tuple keeps the storage row next to its parsed definition because
                        // MechanicsDefinitionToDto needs both. Any version or null-definition
                        // error is raised when ToImmutableArray enumerates this projection.
                        var mechanicsDefinition = DeserializeCampaignMechanics(mechanics);
                        return (mechanics, mechanicsDefinition);
                    })
                    .Select(x => MechanicsDefinitionToDto(x.mechanics, x.mechanicsDefinition))
                    .ToImmutableArray(),
                Budget = campaign.Budget,
                BudgetSpent = campaign.BudgetSpent,
                CreatedAt = campaign.CreatedAt,
                UpdatedAt = campaign.UpdatedAt,
                StartedAt = campaign.StartedAt,
                FinishedAt = campaign.FinishedAt,
                Status = campaign.Status,
                FacetGroups =
                    new PageableReadOnlyCollection<CampaignDtoFacetGroup>
                    {
                        TotalCount =
                            (uint)campaign.CampaignFacetGroups.Count(y => y.DeletedAt == null)
                    },
                PublisherIds =
                    new PageableReadOnlyCollection<Guid>
                    {
                        TotalCount = (uint)campaign.PublisherCampaigns.Count(y => y.DeletedAt == null),
                        Items = campaign.PublisherCampaigns
                            .Where(o => o.DeletedAt == null)
                            .Select(o => o.PublisherId)
                            .ToImmutableArray()
                    },
                Brand = campaign.Brand is null
                    ? null
                    : new IdNameDto
                    {
                        Id = campaign.Brand.Id,
                        Name = campaign.Brand.Name
                    },
                Owner = campaign.Owner is null
                    ? null
                    : new IdNameDto
                    {
                        Id = campaign.Owner.Id,
                        Name = campaign.Owner.Name
                    },
                AcceptGroup = TryGetAcceptGroup(campaign.CampaignAcceptGroups),
                TaxationTypes = campaign
                    .TaxationTypes
                    .ToImmutableArray(),
                Tags = campaign.CampaignCampaignTags
                    .Select(cct => cct?.Tag?.Name)
                    .ToImmutableArray(),
                SwitchPeriod = campaign.SwitchPeriod,
                MechanicsSwitchDefinition = campaign.MechanicsSwitchDefinition is not null
                    ? JsonConvert.DeserializeObject<IReadOnlyCollection<CampaignMechanicsSwitching.SwitchDefinition>>(campaign.MechanicsSwitchDefinition)
                    : null,
                AdditionalRewards = campaign.AdditionalRewards is not null
                    ? JsonConvert.DeserializeObject<IReadOnlyCollection<AdditionalRewards.AdditionalReward>>(campaign.AdditionalRewards)
                    : null,
                Constraints = campaign.Constraints,
            };
        }

        /// <summary>
        /// Builds the detailed form used where every campaign attribute is needed, including
        /// images, facet group details, additional groups, KKT lists, retailer filters and group
        /// campaign data.
        /// </summary>
        private CampaignOutputDto CampaignStorageEntityToDto(Campaign.Storage.Campaign campaign)
        {
            campaign.NotNull(nameof(campaign));
            // This is a deferred query, not a materialized list. It is enumerated by the Mechanics
            // projection, by Any below, and by every First call in the rewardable predicates, and
            // each enumeration deserializes again. For example, with two mechanics and three facet
            // groups, the definitions are parsed 2 times for Mechanics, 1 time for Any and 3 times
            // for the facet predicates.
            var mechanicsDefinitions = campaign
                .CampaignMechanics
                .Where(x => x.DeletedAt == null)
                .Select(mechanics =>
                {
                    // Deleted mechanics were filtered out above, so only active rows reach the
                    // version and definition checks.
                    var mechanicsDefinition = DeserializeCampaignMechanics(mechanics);
                    return (mechanics, mechanicsDefinition);
                });
            // Blank Images becomes an empty dictionary, but blank MarkupTags becomes null, so
            // callers see different empty values for the two fields. When CampaignFacetGroups,
            // CampaignAdditionalGroups or PublisherCampaigns is null, the null-conditional chain
            // short-circuits and the whole collection is null. FacetsCount counts only non-deleted
            // facets and falls back to 0 when the group or its facet list is missing. KKT list
            // entries carry only the id, with Name left unset. The six retailer arrays are
            // replaced by empty arrays when null. GroupCampaign lists only non-deleted child
            // campaign ids.
            var campaignDto = new CampaignOutputDto
            {
                Id = campaign.Id,
                Type = campaign.Type,
                ObjectType = campaign.ObjectType,
                CreatedAt = campaign.CreatedAt,
                UpdatedAt = campaign.UpdatedAt,
                Status = campaign.Status,
                Code  = campaign.Code,
                Currency = campaign.Currency,
                StartedAt = campaign.StartedAt,
                FinishedAt = campaign.FinishedAt,
                ProductsTitle = campaign.ProductsTitle,
                ProductsDescription = campaign.ProductsDescription,
                Name = campaign.Name,
                Description = campaign.Description,
                Budget = campaign.Budget,
                BudgetSpent = campaign.BudgetSpent,
                Images = !string.IsNullOrWhiteSpace(campaign.Images)
                    ? _imagesDictionaryConverter.Deserialize(campaign.Images)
                    : new Dictionary<string, CampaignImage>(),
                MarkupTags = !string.IsNullOrWhiteSpace(campaign.MarkupTags)
                    ? _dictionaryConverter.Deserialize(campaign.MarkupTags)
                    : null,
                Mechanics = mechanicsDefinitions
                    .Select(x => MechanicsDefinitionToDto(x.mechanics, x.mechanicsDefinition))
                    .ToImmutableArray(),
                FacetGroups = campaign.CampaignFacetGroups
                    ?.Where(x => x.DeletedAt == null && x.FacetGroup.DeletedAt == null)
                    .Select(
                        x => new CampaignDtoFacetGroup
                        {
                            Id = x.FacetGroupId,
                            Name = x.FacetGroup?.Name,
                            Description = x.FacetGroup?.Description,
                            CampaignProductCode = x.Code,
                            FacetCriteria = x.FacetCriteria != null
                                ? _facetGroupCriteriaConverter.Deserialize(x.FacetCriteria)
                                : null,
                            FacetsCount = (uint?)x.FacetGroup?.FacetGroupFacets?.Count(y => y.DeletedAt == null) ?? 0,
                            IncludeClassIds = x.IncludeClassIds,
                            ExcludeClassIds = x.ExcludeClassIds
                        })
                    .ToPageableReadOnlyCollection(),
                AdditionalCampaignGroups = campaign.CampaignAdditionalGroups
                    ?.Where(x => x.DeletedAt == null)
                    .Select(
                        x => new CampaignDtoAdditionalGroup
                        {
                            Id = x.Id,
                            CampaignProductCode = x.Code,
                            Criteria = x.Criteria == null ? null : _additionalCampaignCriteriaConverter.Deserialize(x.Criteria)
                        })
                    .ToPageableReadOnlyCollection(),
                PublisherIds = campaign.PublisherCampaigns
                    ?.Where(x => x.DeletedAt == null)
                    .Select(
                        x => x.PublisherId)
                    .ToPageableReadOnlyCollection(),
                OnlyForInns = campaign.OnlyForInns,
                ExceptForInns = campaign.ExceptForInns,
                OnlyForKktLists = campaign.OnlyForKktLists
                    ?.Where(x => x is not null && x.DeletedAt == null)
                    .Select(
                        o => new IdNameDto
                        {
                            Id = o.KktListId
                        }).ToImmutableList(),
                ExceptForKktLists = campaign.ExceptForKktLists
                    ?.Where(x => x is not null && x.DeletedAt == null)
                    .Select(
                        o => new IdNameDto
                        {
                            Id = o.KktListId
                        }).ToImmutableList(),
                IsAvailableForAll = campaign.IsAvailableForAll,
                Brand = campaign.Brand is null
                    ? null
                    : new IdNameDto
                    {
                        Id = campaign.Brand.Id,
                        Name = campaign.Brand.Name
                    },
                Owner = campaign.Owner is null
                    ? null
                    : new IdNameDto
                    {
                        Id = campaign.Owner.Id,
                        Name = campaign.Owner.Name
                    },
                AdditionalValidators = campaign.AdditionalValidators
                    ?.ToImmutableArray(),
                AcceptGroup = TryGetAcceptGroup(campaign.CampaignAcceptGroups),
                TaxationTypes = campaign.TaxationTypes
                    ?.ToImmutableArray(),
                Tags = campaign.CampaignCampaignTags
                    .Select(x => x?.Tag?.Name)
                    .ToImmutableArray(),
                SwitchPeriod = campaign.SwitchPeriod,
                MechanicsSwitchDefinition = campaign.MechanicsSwitchDefinition is not null
                    ? JsonConvert.DeserializeObject<IReadOnlyCollection<CampaignMechanicsSwitching.SwitchDefinition>>(campaign.MechanicsSwitchDefinition)
                    : null,
                AdditionalRewards = campaign.AdditionalRewards is not null
                    ? JsonConvert.DeserializeObject<IReadOnlyCollection<AdditionalRewards.AdditionalReward>>(campaign.AdditionalRewards)
                    : null,
                Constraints = campaign.Constraints,
                ExcludeRetailerIds = campaign.ExcludeRetailerIds ?? Array.Empty<Guid>(),
                IncludeRetailerIds = campaign.IncludeRetailerIds ?? Array.Empty<Guid>(),
                IncludeRetailNames = campaign.IncludeRetailNames ?? Array.Empty<string>(),
                ExcludeRetailNames = campaign.ExcludeRetailNames ?? Array.Empty<string>(),
                IncludeRetailersGroupsIds = campaign.IncludeRetailersGroupsIds ?? Array.Empty<Guid>(),
                ExcludeRetailersGroupsIds = campaign.ExcludeRetailersGroupsIds ?? Array.Empty<Guid>(),
                GroupCampaign = campaign.CampaignGroup is null
                     ? null
                     : new GroupCampaignDto
                     {
                         Restrictions = _groupCampaignRestrictionsConverter
                             .Deserialize(campaign.CampaignGroup.RestrictionsDefinition),
                         ChildrenCampaignIds = campaign.CampaignGroup.CampaignGroupItems
                                .Where(x => x.DeletedAt == null)
                                .Select(x => x.CampaignId)
                                .ToImmutableArray()
                     }
            };

            // Rewardability comes only from the first mechanics definition, so a code listed only
            // by a later mechanics leaves its group unmarked. For example, if the first mechanics
            // lists codes A and B and the facet groups have codes A and C, only the A group gets
            // IsRewardable set to true.
            if (mechanicsDefinitions.Any())
            {
                // First() runs inside the predicate, so it is evaluated once per facet group item,
                // and each call deserializes the first mechanics again. "First" follows the order
                // of the CampaignMechanics collection as loaded. A campaign with no non-deleted
                // mechanics skips this block, so its groups keep the default flag.
                campaignDto.FacetGroups?.Items
                    ?.Where(x => mechanicsDefinitions.First().mechanicsDefinition.RewardableCampaignProductCodes.Contains(x.CampaignProductCode))
                    .ForAll(x => x.IsRewardable = true);
                // Additional groups follow the same rule, matched on CampaignProductCode. A null
                // AdditionalCampaignGroups or null Items skips marking instead of throwing.
                campaignDto.AdditionalCampaignGroups?.Items
                    ?.Where(x => mechanicsDefinitions.First().mechanicsDefinition.RewardableCampaignProductCodes.Contains(x.CampaignProductCode))
                    .ForAll(x => x.IsRewardable = true);
            }

            // IsRewardable is only ever set to true above and never cleared, so groups that do not
            // match keep whatever value the DTO constructor gave them.
            return campaignDto;
        }

        /// <summary>
        /// Validates a mechanics row and parses its stored definition text. Both mapping methods
        /// call this lazily inside LINQ projections, so its exceptions surface where those
        /// projections are enumerated.
        /// </summary>
        private MechanicsDefinition DeserializeCampaignMechanics(CampaignMechanics mechanics)
        {
            // The version is checked before the definition, so a row with version 2 and a null
            // definition reports NotSupportedException, not InvalidOperationException. Only
            // version 1 is accepted.
            if (mechanics.DefinitionVersion != 1)
            {
                throw new NotSupportedException("Campaign mechanics has unknown definition version.");
            }
            if (mechanics.Definition is null)
            {
                // A version 1 row without definition text cannot be mapped and stops the whole DTO
                // from being built.
                throw new InvalidOperationException("Campaign mechanics definition is not set.");
            }

            // Parsing the text is left entirely to the injected converter.
            // RewardableCampaignProductCodes on the result drives the rewardable marking in the
            // detailed mapping.
            return _mechanicsDefinitionConverter.Deserialize(mechanics.Definition);
        }
    }
}
