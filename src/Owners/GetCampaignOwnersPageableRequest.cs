/*
 * Describes a paged query over campaign owners and how to order it. Page size is limited to
 * between 1 and 100 and defaults to 10. Sorting is by name or by creation time, and both default
 * to descending order.
 */
using Campaign.Storage;
using Core.Contracts.Http;
using Core.Storage.EntityFrameworkCore.Http;

namespace Campaign.Management.Owners;

public class
    GetCampaignOwnersPageableRequest : IPagingOptions, IQueryableSortOptions<Storage.CampaignOwner,
        CampaignOwnersSortOptions>
{
    uint IPagingOptions.MinPageCount => 1;
    uint IPagingOptions.MaxPageCount => 100;
    uint IPagingOptions.DefaultPageCount => 10;
    public uint Page { get; set; }
    public uint? PageCount { get; set; }

    public string Name { get; set; }
    public CampaignOwnersSortOptions SortBy { get; set; }
    public SortOptionsDirection? SortDirection { get; set; }

    public IOrderedQueryable<Storage.CampaignOwner> SortQueryable(
        IQueryable<Storage.CampaignOwner> source)
    {
        // Unlike the tag request, any SortBy value other than Name falls back to ordering by
        // CreatedAt instead of throwing. Name is not used for ordering here.
        return SortBy switch
        {
            CampaignOwnersSortOptions.Name => source.OrderByWithOrderDirection(o => o.Name, SortDirection ?? SortOptionsDirection.Desc),
            _ => source.OrderByWithOrderDirection(o => o.CreatedAt, SortDirection ?? SortOptionsDirection.Desc)
        };
    }
}
