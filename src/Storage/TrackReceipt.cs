/*
 * Links one receipt to a track, with the currency and an optional cashback for that link;
 * CreatedByRequestId stays null when no request id was given.
 */
namespace Campaign.Storage;

/// <summary>
/// A receipt counted in a track.
/// </summary>
public class TrackReceipt
{
    public Guid Id { get; set; }
    public Guid TrackId { get; set; }
    public Track Track { get; set; } = null!;
    public Guid ReceiptId { get; set; }
    public Guid? CreatedByRequestId { get; set; }
    public string Currency { get; set; } = null!;
    public long? Cashback { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
