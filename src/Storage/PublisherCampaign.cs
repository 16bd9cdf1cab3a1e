/*
 * Links a publisher to a campaign; UpdatedAt, unlike CreatedAt, may stay null.
 */
namespace Campaign.Storage;

public class PublisherCampaign
{
    public Guid Id { get; set; }
    public Guid CampaignId { get; set; }
    public Guid PublisherId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
