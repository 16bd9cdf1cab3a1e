namespace Campaign.Contracts;

/// <summary>
/// A facet group of a campaign as it is at one moment.
/// </summary>
public class FacetGroupVersion
{
    public Guid FacetGroupId { get; set; }
    public FacetCriteria? FacetCriteria { get; set; }
}
