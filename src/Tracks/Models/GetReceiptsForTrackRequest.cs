/*
 * Paging request for the receipts of one track, chosen by TrackId, with page sizes 1 to 100 and
 * default 10.
 */
namespace Campaign.Management.Tracks.Models;

public class GetReceiptsForTrackRequest : IPagingOptions
{
    uint IPagingOptions.MinPageCount => 1;
    uint IPagingOptions.MaxPageCount => 100;
    uint IPagingOptions.DefaultPageCount => 10;
    public uint Page { get; set; }
    public uint? PageCount { get; set; }

    public Guid TrackId { get; set; }
}
