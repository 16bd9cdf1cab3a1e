namespace Campaign.Storage;

/// <summary>
/// A KKT list the campaign excludes.
/// </summary>
public class ExceptedCampaignKktList
{
    public Guid CampaignId { get; set; }
    public Guid KktListId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
