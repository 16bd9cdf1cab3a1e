/*
 * A campaign-tag link whose key is the pair of ids, as set in CampaignDbContext.
 */
namespace Campaign.Storage;

public class CampaignCampaignTag
{
    public Guid CampaignId { get; set; }
    public Guid CampaignTagId { get; set; }
    public CampaignTag Tag { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
