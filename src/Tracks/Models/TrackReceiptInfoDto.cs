namespace Campaign.Management.Tracks.Models;

public class TrackReceiptInfoDto
{
    /// <summary>
    /// Null when the receipt is linked to the track only through its items.
    /// </summary>
    public DateTime? CreatedAt { get; set; }
}
