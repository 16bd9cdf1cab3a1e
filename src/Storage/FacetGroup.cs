/*
 * Holds a facet group: code, name, hash and product details such as unit of measure, remaining
 * volume and whether it is rewardable. Its facets are linked through FacetGroupFacet rows, a
 * collection that starts empty.
 */
namespace Campaign.Storage;

public class FacetGroup
{
    public Guid Id { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Hash { get; set; }
    public string? CampaignProductName { get; set; }
    public string? UnitOfMeasure { get; set; }
    public decimal? RemainingVolume { get; set; }
    public bool IsRewardable { get; set; }
    public string? NomenclatureGroupCode { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public ICollection<FacetGroupFacet> FacetGroupFacets { get; set; } = new List<FacetGroupFacet>();
}
