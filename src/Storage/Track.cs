/*
 * Holds a track keyed to a campaign, a publisher and a publisher customer, optionally tied to a
 * mechanics, with its active flag, stage, running counts, amounts and cashback total as whole
 * numbers. Whole receipts and single receipt items it counts are child TrackReceipt and
 * TrackReceiptItem rows, and SendTrackUpdated gathers receipt ids from both.
 */
namespace Campaign.Storage;

/// <summary>
/// A customer's progress in a campaign.
/// </summary>
public class Track
{
    public Guid Id { get; set; }
    public Guid CampaignId { get; set; }
    public Campaign Campaign { get; set; } = null!;
    /// <summary>
    /// Null when the track has no mechanics; the published event then carries a null mechanics id
    /// and code.
    /// </summary>
    public Guid? CampaignMechanicsId { get; set; }
    public CampaignMechanics? CampaignMechanics { get; set; }
    public Guid PublisherId { get; set; }
    public string PublisherCustomerId { get; set; } = null!;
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
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    /// <summary>
    /// Both collections start empty, so SendTrackUpdated lists no receipt ids unless they are
    /// loaded; SendTrackUpdatedById includes both for that reason.
    /// </summary>
    public ICollection<TrackReceipt> TrackReceipts { get; set; } = new List<TrackReceipt>();
    public ICollection<TrackReceiptItem> TrackReceiptItems { get; set; } = new List<TrackReceiptItem>();
}
