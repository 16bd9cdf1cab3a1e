/*
 * Link data of one counted receipt item: when it was linked and its position.
 */
namespace Campaign.Management.Tracks.Models;

public class TrackReceiptItemInfoDto
{
    public DateTime CreatedAt { get; set; }
    public int Position { get; set; }
}
