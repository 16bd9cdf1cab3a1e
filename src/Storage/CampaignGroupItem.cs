namespace Campaign.Storage;

/// <summary>
/// A child campaign's membership in a group.
/// </summary>
public class CampaignGroupItem
{
    public Guid Id { get; set; }
    public Guid CampaignGroupId { get; set; }
    public CampaignGroup CampaignGroup { get; set; } = null!;
    public Guid CampaignId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
}
