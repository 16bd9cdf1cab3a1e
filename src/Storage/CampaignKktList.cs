namespace Campaign.Storage;

/// <summary>
/// A KKT list the campaign is limited to.
/// </summary>
public class CampaignKktList
{
    public Guid CampaignId { get; set; }
    public Guid KktListId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
