namespace Campaign.Management.Campaigns.Dto;

/// <summary>
/// A campaign with the geo part's extras: payment limits, excluded campaigns and per-mechanic filters.
/// </summary>
public class CampaignInputDto : CampaignDto
{
    public long? LoyaltyPaymentLimit { get; set; }

    public long? MaxDiscountTotal { get; set; }

    public string[]? ExcludedCampaignCodes { get; set; }

    public IReadOnlyCollection<MechanicFiltersInputDto>? MechanicsFilters { get; set; }
}
