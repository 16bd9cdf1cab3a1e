/*
 * One receipt of a track, with its own link data and the link data of its counted items.
 */
namespace Campaign.Management.Tracks.Models;

public class TrackReceiptDto
{
    public ReceiptDto Receipt { get; set; }
    public TrackReceiptInfoDto TrackReceipt { get; set; }
    public List<TrackReceiptItemInfoDto> TrackReceiptItems { get; set; }
}
