/*
 * Copies a campaign input onto a new or loaded campaign entity and writes everything with one
 * SaveChangesAsync. Scalar fields are overwritten, and publisher links and mechanics are
 * reconciled with what was sent. Each mechanic takes the filter rows and hash group of the
 * geoFilters entry that has its code. An existing campaign comes from GetCampaignById, so only its
 * live mechanics, filters and hash groups are loaded and tracked.
 */
using Campaign.Management.Campaigns.Dto;
using Campaign.Storage;
using Newtonsoft.Json;

namespace Campaign.Management.Campaigns.Calculations;

/// <summary>
/// Writes a campaign input in one save. Mechanics are matched by code: a stored one is updated in place (its old
/// filter rows are soft-deleted, its live hash group is overwritten), a new code is added, a code no longer sent is
/// soft-deleted.
/// </summary>
public class CampaignSaver : ICampaignSaver
{
    private readonly ICampaignRepository _campaignRepository;

    public CampaignSaver(ICampaignRepository campaignRepository)
    {
        _campaignRepository = campaignRepository;
    }

    public async Task Save(ICollection<CampaignMechanics> mechanics, ICollection<CampaignMechanics> geoFilters,
        CampaignInputDto input, CancellationToken ct, Guid? campaignId = null)
    {
        var utcNow = DateTime.UtcNow;
        // If the given id matches no live campaign, GetCampaignById throws NotFoundException
        // before anything is changed.
        var campaign = campaignId == null
            ? new Storage.Campaign
            {
                CreatedAt = utcNow,
                Status = CampaignStatus.Draft
            }
            : await _campaignRepository.GetCampaignById(campaignId.Value, ct);

        campaign.Type = input.Type ?? default;
        campaign.ObjectType = input.ObjectType ?? default;
        campaign.UpdatedAt = utcNow;
        campaign.Code = input.Code;
        campaign.Currency = input.Currency?.ToUpperInvariant();
        // When the input has no status, the stored one is kept, or Draft for a new campaign.
        campaign.Status = input.Status ?? campaign.Status;
        // Only the date part is kept, and a missing date becomes the date of DateTime.MinValue.
        campaign.StartedAt = input.StartedAt?.Date ?? DateTime.MinValue.Date;
        campaign.FinishedAt = input.FinishedAt?.Date ?? DateTime.MinValue.Date;
        campaign.ProductsTitle = input.ProductsTitle;
        campaign.ProductsDescription = input.ProductsDescription;
        campaign.Name = input.Name;
        campaign.Description = input.Description;
        campaign.Budget = input.Budget ?? 0;
        campaign.Images = input.Images != null ? JsonConvert.SerializeObject(input.Images) : null;
        // A missing value means the campaign is available for all.
        campaign.IsAvailableForAll = input.IsAvailableForAll ?? true;
        campaign.MarkupTags = input.MarkupTags != null ? JsonConvert.SerializeObject(input.MarkupTags) : null;
        campaign.OwnerId = input.Owner?.Id;
        campaign.BrandId = input.Brand?.Id;
        campaign.AdditionalValidators = input.AdditionalValidators?.ToArray();
        campaign.TaxationTypes = input.TaxationTypes?.ToArray() ?? [];
        campaign.SwitchPeriod = input.SwitchPeriod;
        campaign.MechanicsSwitchDefinition = input.MechanicsSwitchDefinition != null ? JsonConvert.SerializeObject(input.MechanicsSwitchDefinition) : null;
        campaign.AdditionalRewards = input.AdditionalRewards != null ? JsonConvert.SerializeObject(input.AdditionalRewards) : null;
        campaign.Constraints = input.Constraints;
        campaign.OnlyForInns = input.OnlyForInns?.ToArray();
        campaign.ExceptForInns = input.ExceptForInns?.ToArray();
        // These lists become empty arrays when not sent, unlike OnlyForInns and ExceptForInns
        // above, which stay null. Retail names are also trimmed.
        campaign.IncludeRetailerIds = input.IncludeRetailerIds?.ToArray() ?? [];
        campaign.ExcludeRetailerIds = input.ExcludeRetailerIds?.ToArray() ?? [];
        campaign.IncludeRetailNames = input.IncludeRetailNames?.Select(rn => rn.Trim()).ToArray() ?? [];
        campaign.ExcludeRetailNames = input.ExcludeRetailNames?.Select(rn => rn.Trim()).ToArray() ?? [];
        campaign.IncludeRetailersGroupsIds = input.IncludeRetailersGroupsIds?.ToArray() ?? [];
        campaign.ExcludeRetailersGroupsIds = input.ExcludeRetailersGroupsIds?.ToArray() ?? [];
        campaign.LoyaltyPaymentLimit = input.LoyaltyPaymentLimit;
        campaign.MaxDiscountSum = input.MaxDiscountTotal;
        campaign.ExcludedCampaignCodes = input.ExcludedCampaignCodes;

        // Publisher links are soft-deleted or added, never removed. With live links P1 and P2 and
        // requested ids P2 and P3, the P1 link gets DeletedAt and a P3 link is added.
        var publisherIds = input.PublisherIds?.Items ?? [];
        foreach (var link in campaign.PublisherCampaigns.Where(p => p.DeletedAt == null && !publisherIds.Contains(p.PublisherId)))
        {
            link.DeletedAt = utcNow;
        }
        // ToList works out which ids lack a live link before any link is added.
        foreach (var publisherId in publisherIds.Where(id => !campaign.PublisherCampaigns.Any(p => p.DeletedAt == null && p.PublisherId == id)).ToList())
        {
            campaign.PublisherCampaigns.Add(new PublisherCampaign { CreatedAt = utcNow, PublisherId = publisherId });
        }

        // A live mechanic whose code is missing from the incoming list is soft-deleted together
        // with its hash group.
        foreach (var gone in campaign.CampaignMechanics.Where(m => m.DeletedAt == null && mechanics.All(x => x.Code != m.Code)))
        {
            gone.DeletedAt = utcNow;
            if (gone.HashGroup != null)
            {
                gone.HashGroup.DeletedAt = utcNow;
            }
        }

        foreach (var mechanic in mechanics)
        {
            // Matching is by code among live mechanics only, so a deleted mechanic with the same
            // code is never revived; a new row is added instead.
            var stored = campaign.CampaignMechanics.FirstOrDefault(m => m.DeletedAt == null && m.Code == mechanic.Code);
            if (stored == null)
            {
                // An unmatched code adds the calculator's entity itself, keeping its version and
                // creation time.
                stored = mechanic;
                campaign.CampaignMechanics.Add(stored);
            }
            else
            {
                stored.Name = mechanic.Name;
                stored.IsDefault = mechanic.IsDefault;
                stored.Type = mechanic.Type;
                stored.MechanicsType = mechanic.MechanicsType;
                stored.Definition = mechanic.Definition;
                stored.UpdatedAt = utcNow;
                // All existing filter rows are soft-deleted, so the rows added below replace them
                // rather than merge with them.
                foreach (var geoObject in stored.FilterMechanicsGeoObjects)
                {
                    geoObject.DeletedAt = utcNow;
                }
                foreach (var retailer in stored.FilterMechanicsRetailers)
                {
                    retailer.DeletedAt = utcNow;
                }
            }

            // An existing mechanic with no matching geoFilters entry is left with no live filter
            // rows and no live hash group.
            var filters = geoFilters.FirstOrDefault(g => g.Code == mechanic.Code);
            foreach (var geoObject in filters?.FilterMechanicsGeoObjects ?? [])
            {
                stored.FilterMechanicsGeoObjects.Add(geoObject);
            }
            foreach (var retailer in filters?.FilterMechanicsRetailers ?? [])
            {
                stored.FilterMechanicsRetailers.Add(retailer);
            }

            var hashGroup = stored.HashGroup;
            // There are three cases. If no new group is sent, the stored one is soft-deleted. If
            // both exist, the stored group's values are overwritten so it keeps its identity. If
            // only a new one exists, it is attached to both the mechanic and the campaign's hash
            // groups.
            if (filters?.HashGroup == null)
            {
                if (hashGroup != null)
                {
                    hashGroup.DeletedAt = utcNow;
                }
            }
            else if (hashGroup != null)
            {
                hashGroup.HashValues = filters.HashGroup.HashValues;
                hashGroup.NonFixedSizeHashValuesCount = filters.HashGroup.NonFixedSizeHashValuesCount;
            }
            else
            {
                stored.HashGroup = filters.HashGroup;
                campaign.CampaignsHashGroups.Add(filters.HashGroup);
            }
        }

        // Only a new campaign needs Add; a loaded one is already tracked, so the save picks up its
        // changes.
        if (campaignId == null)
        {
            _campaignRepository.Add(campaign);
        }
        // One save writes the campaign, links, mechanics, filters and hash groups together.
        await _campaignRepository.SaveChangesAsync(ct);
    }
}
