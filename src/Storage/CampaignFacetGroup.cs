/*
 * Links a campaign to a facet group under its own Code, with optional facet criteria text and
 * optional class id lists to include or exclude.
 */
namespace Campaign.Storage;

public class CampaignFacetGroup
{
    public Guid Id { get; set; }
    public Guid CampaignId { get; set; }
    public Guid FacetGroupId { get; set; }
    public FacetGroup? FacetGroup { get; set; }
    public string Code { get; set; } = null!;
    public string? FacetCriteria { get; set; }
    public Guid[]? IncludeClassIds { get; set; }
    public Guid[]? ExcludeClassIds { get; set; }
    /// <summary>
    /// Starts at 1 for a newly constructed row.
    /// </summary>
    public int Version { get; set; } = 1;
    public DateTime? ModifiedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
