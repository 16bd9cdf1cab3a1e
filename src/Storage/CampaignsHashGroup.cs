/*
 * Holds hash cells for a campaign, optionally for one of its mechanics, which reaches it through
 * CampaignMechanics.HashGroup; HashValues starts as an empty array.
 */
namespace Campaign.Storage;

public class CampaignsHashGroup
{
    public Guid Id { get; set; }
    public Guid CampaignId { get; set; }
    public Guid? CampaignMechanicsId { get; set; }
    /// <summary>
    /// Geohash cells covering the mechanic's geometry.
    /// </summary>
    public string[] HashValues { get; set; } = [];
    public int NonFixedSizeHashValuesCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
