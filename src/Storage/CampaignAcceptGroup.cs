/*
 * A join row linking a campaign to an accept group, soft-deleted through DeletedAt; CampaignId has
 * no navigation back.
 */
namespace Campaign.Storage;

public class CampaignAcceptGroup
{
    public Guid Id { get; set; }
    public Guid CampaignId { get; set; }
    public Guid AcceptGroupId { get; set; }
    public AcceptGroup AcceptGroup { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
