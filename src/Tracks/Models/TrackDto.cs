/*
 * Read model of a track with the same counters and totals by name as Track, but with publisher and
 * campaign as nested DTOs in place of PublisherId and CampaignId; CampaignDto also carries the
 * mechanics when there is one.
 */
namespace Campaign.Management.Tracks.Models;

public class TrackDto
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public PublisherDto Publisher { get; set; }
    public string PublisherCustomerId { get; set; }
    public CampaignDto Campaign { get; set; }
    public bool IsActive { get; set; }
    public int? Stage { get; set; }
    public int ReceiptsCount { get; set; }
    public long TotalObjectsCount { get; set; }
    public long RewardObjectsCount { get; set; }
    public long TotalObjectsAmount { get; set; }
    public long RewardObjectsAmount { get; set; }
    public long AverageObjectsAmount { get; set; }
    public long AverageRewardObjectsAmount { get; set; }
    public long TotalObjectsLimitedAmount { get; set; }
    public long RewardObjectsLimitedAmount { get; set; }
    public long TotalCashback { get; set; }
}
