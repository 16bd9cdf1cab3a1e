/*
 * Geo filter row of a mechanics, tied to it by CampaignMechanicsId, holding its geometry as one
 * text value.
 */
namespace Campaign.Storage;

public class FilterMechanicsGeoObject
{
    public Guid Id { get; set; }
    public Guid CampaignMechanicsId { get; set; }
    /// <summary>
    /// One GeoJSON Feature.
    /// </summary>
    public string Geometry { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
