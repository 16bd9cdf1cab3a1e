/*
 * Carries a tracks page request: paging values, optional filters by campaign, publisher, customer,
 * receipt, active flag and creation time range, and a sort choice. It implements both
 * IPagingOptions and IQueryableSortOptions for Track, so paging and sorting helpers can take it
 * directly.
 */
namespace Campaign.Management.Tracks.Models;

/// <summary>
/// Paged, filtered and sorted request for tracks; newest first unless asked otherwise.
/// </summary>
public class GetPageRequest : IPagingOptions, IQueryableSortOptions<Campaign.Storage.Track, TracksSortOptions>
{
    /// <summary>
    /// Size limits seen only through IPagingOptions: 1 to 100, with 10 when PageCount is unset.
    /// </summary>
    uint IPagingOptions.MinPageCount => 1;
    uint IPagingOptions.MaxPageCount => 100;
    uint IPagingOptions.DefaultPageCount => 10;
    public uint Page { get; set; }
    public uint? PageCount { get; set; }

    public Guid? CampaignId { get; set; }
    public Guid? PublisherId { get; set; }
    public string? PublisherCustomerId { get; set; }
    public Guid? ReceiptId { get; set; }
    public bool? IsActive { get; set; }
    public DateTime? CreatedAtFrom { get; set; }
    public DateTime? CreatedAtTo { get; set; }
    public TracksSortOptions SortBy { get; set; }
    public SortOptionsDirection? SortDirection { get; set; }

    /// <summary>
    /// Any SortBy other than UpdatedAt, including undefined values, sorts by CreatedAt, and a null
    /// SortDirection means Desc. The Id tiebreak is always ascending, whatever the direction.
    /// </summary>
    public IOrderedQueryable<Campaign.Storage.Track> SortQueryable(IQueryable<Campaign.Storage.Track> source)
    {
        // Id breaks ties, so pages stay stable.
        return (SortBy switch
        {
            TracksSortOptions.UpdatedAt => source.OrderByWithOrderDirection(o => o.UpdatedAt, SortDirection ?? SortOptionsDirection.Desc),
            _ => source.OrderByWithOrderDirection(o => o.CreatedAt, SortDirection ?? SortOptionsDirection.Desc)
        }).ThenBy(o => o.Id);
    }
}
