/*
 * Holds one mechanics of a campaign: its Code, type, class and versions, an optional definition
 * and attributes kept as strings, and reward settings and limits. Geo and retailer filters hang
 * off it as child collections that start empty, and an optional CampaignsHashGroup carries hash
 * cells for it; a Track may point at one mechanics through CampaignMechanicsId.
 */
using Campaign.Management.Campaigns.Mechanics;
using Newtonsoft.Json.Linq;

namespace Campaign.Storage;

public class CampaignMechanics
{
    public Guid Id { get; set; }
    public Guid CampaignId { get; set; }
    public string Code { get; set; } = null!;
    public string? Name { get; set; }
    public bool IsDefault { get; set; }
    public MechanicsType Type { get; set; }
    public string? MechanicsType { get; set; }
    public string Class { get; set; } = null!;
    public int Version { get; set; }
    public int DefinitionVersion { get; set; }
    public string? Definition { get; set; }
    public int? ParticipantWinsLimit { get; set; }
    public string? Attributes { get; set; }
    public string[]? RewardableProductCodes { get; set; }
    public Guid? RewardRewardingStrategyId { get; set; }
    public Guid? AwardRewardingStrategyId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }

    public int[]? MechanicsDiscountRestrictionTypes { get; set; }
    public Dictionary<string, long>? DistributionSegmentLimits { get; set; }
    /// <summary>
    /// Kept as a Newtonsoft JObject rather than a typed model.
    /// </summary>
    public JObject? UniqueBuyersMetadata { get; set; }
    public ICollection<FilterMechanicsGeoObject> FilterMechanicsGeoObjects { get; set; } = new List<FilterMechanicsGeoObject>();
    public ICollection<FilterMechanicsRetailer> FilterMechanicsRetailers { get; set; } = new List<FilterMechanicsRetailer>();
    public CampaignsHashGroup? HashGroup { get; set; }
}
