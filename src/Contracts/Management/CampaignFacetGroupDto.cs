namespace Campaign.Management.Contracts;

/// <summary>
/// A facet group version of a campaign; FacetCriteria is the stored JSON.
/// </summary>
public class CampaignFacetGroupDto
{
    public Guid Id { get; set; }
    public Guid[]? IncludeClassIds { get; set; }
    public Guid[]? ExcludeClassIds { get; set; }
    public string? FacetCriteria { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? Change { get; set; }
}
