namespace Campaign.Management.Tracks.SendTrackUpdated;

/// <summary>
/// Published on the bus when a track changes (for example, when it is soft-deleted).
/// </summary>
public sealed record TrackUpdatedEvent(
    Guid TrackId,
    Guid CampaignId,
    string? CampaignCode,
    Guid? CampaignMechanicsId,
    string? CampaignMechanicsCode,
    Guid PublisherId,
    string PublisherCustomerId,
    bool IsActive,
    long TotalCashback,
    DateTime UpdatedAt,
    DateTime? DeletedAt,
    IReadOnlyCollection<Guid> ReceiptsIds);
