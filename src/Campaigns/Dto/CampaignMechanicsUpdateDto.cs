using Newtonsoft.Json.Linq;

namespace Campaign.Management.Campaigns.Dto;

/// <summary>
/// The discount extras of the mechanic with this Code.
/// </summary>
public class CampaignMechanicsUpdateDto
{
    public string Code { get; set; }

    public int[]? MechanicsDiscountRestrictionTypesUpsert { get; set; }

    public Dictionary<string, long>? DistributionSegmentLimitsUpsert { get; set; }

    public JObject? UniqueBuyersMetadataUpsert { get; set; }
}
