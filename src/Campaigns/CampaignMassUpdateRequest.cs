/*
 * Carries the input of a campaign mass update: schedule, status, budget, owner, brand, taxation,
 * retailer-group filters and inns lists. CampaignBulkUpdateValidator checks the inns fields
 * against each other.
 */
using Campaign.Storage;

namespace Campaign.Management.Campaigns;

public class CampaignMassUpdateRequest
{
    public Guid[] PublisherIds { get; set; }
    
    public CampaignType? Type { get; set; }

    /// <summary>
    /// Unlike most fields here, this one is not nullable, so an unset value reads as the enum's
    /// default member.
    /// </summary>
    public CampaignPublishersUpdateMode PublishersUpdateMode { get; set; }
    
    public DateTime? StartedAt { get; set; }
    
    public DateTime? FinishedAt { get; set; }
    
    public CampaignStatus? Status { get; set; }
    
    public long? Budget { get; set; }
    
    public IdDto Owner { get; set; }
    
    public IdDto Brand { get; set; }

    public CampaignTaxationType[] TaxationTypes { get; set; }
    
    /// <summary>
    /// ExceptForInns and OnlyForInns may not both be non-null, and InnsMode must be set exactly
    /// when one of them is.
    /// </summary>
    public string[] ExceptForInns { get; set; }
    
    public string[] OnlyForInns { get; set; }
    
    public InnsUpdateMode? InnsMode { get; set; }
    
    public IReadOnlyCollection<Guid> IncludeRetailersGroupsIds { get; set; }
    
    public IReadOnlyCollection<Guid> ExcludeRetailersGroupsIds { get; set; }

    public string Name { get; set; }
    public string? DetailedDescription { get; set; }
    public int? Priority { get; set; }
    public TimeSpan? RewardDelayInterval { get; set; }

    /// <summary>
    /// The request carries no facet-group data, so it never changes a facet group.
    /// </summary>
    public bool IsFacetGroupChanged() => false;
}
