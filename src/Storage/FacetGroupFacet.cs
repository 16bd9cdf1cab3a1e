/*
 * Join row tying one Facet to a facet group, with creation and deletion timestamps.
 */
namespace Campaign.Storage;

public class FacetGroupFacet
{
    public Guid Id { get; set; }
    public Guid FacetGroupId { get; set; }
    public Guid FacetId { get; set; }
    public Facet Facet { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
