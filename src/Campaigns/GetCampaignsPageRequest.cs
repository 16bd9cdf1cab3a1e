/*
 * Describes a filtered, paged and sorted campaign query: filter fields, a page number, a page size
 * bounded through IPagingOptions, and a sort choice. SortQueryable turns SortBy into an ordering
 * over Storage.Campaign and takes the direction from SortDirection or, when that is null, from a
 * per-column default.
 */
using System.Linq.Expressions;
using Campaign.Storage;
using Core.Contracts.Http;
using Core.Storage.EntityFrameworkCore.Http;
using Type = Campaign.Storage.Type;

namespace Campaign.Management.Campaigns;

public class GetCampaignsPageRequest :
    IPagingOptions,
    IQueryableSortOptions<Storage.Campaign, CampaignSortOptions> 
{
    public CampaignType? Type { get; set; } 
    
    public CampaignObjectType? ObjectType { get; set; } 
    
    public string Code { get; set; }
    
    public string ProductsTitle { get; set; }
    
    public string Name { get; set; }

    public uint Page { get; set; }

    // Pagination constants
    uint IPagingOptions.MinPageCount => 1;
    /// <summary>
    /// These explicit members are reachable only through IPagingOptions. Together with MinPageCount
    /// they give a page-count range of 1 to 1000 and a default of 10.
    /// </summary>
    uint IPagingOptions.MaxPageCount => 1000;
    uint IPagingOptions.DefaultPageCount => 10;
    public uint? PageCount { get; set; }
    public Guid? PublisherId { get; set; }
    public DateTime? StartedAtFrom { get; set; }
    public DateTime? StartedAtTo { get; set; }
    public DateTime? FinishedAtFrom { get; set; }
    public DateTime? FinishedAtTo { get; set; }
    public Guid[] OwnerIds { get; set; }
    public Guid[] BrandIds { get; set; }
    public string[] BrandNames { get; set; }
    public string[] IncludeTags { get; set; }
    public string[] ExcludeTags { get; set; }
    public Guid? AcceptGroupId { get; set; }
    public CampaignSortOptions SortBy { get; set; }
    public SortOptionsDirection? SortDirection { get; set; }

    public IOrderedQueryable<Storage.Campaign> SortQueryable(IQueryable<Storage.Campaign> query)
    {
        // SortBy is not nullable, so an unset value means the enum's default member. Any value
        // without a case here throws ArgumentOutOfRangeException.
        switch (SortBy)
        {
            case CampaignSortOptions.FinishedAt:
                // For these columns, a null SortDirection falls back to the enum's default member
                // through GetValueOrDefault().
                return query.OrderByWithOrderDirection(o => o.FinishedAt, SortDirection.GetValueOrDefault());

            case CampaignSortOptions.BudgetSpent:
                return query.OrderByWithOrderDirection(o => o.BudgetSpent, SortDirection.GetValueOrDefault());

            case CampaignSortOptions.StartedAt:
                return query.OrderByWithOrderDirection(o => o.StartedAt, SortDirection.GetValueOrDefault());

            case CampaignSortOptions.Code:
                return query.OrderByWithOrderDirection(o => o.Code, SortDirection.GetValueOrDefault());

            case CampaignSortOptions.ProductsTitle:
                return query.OrderByWithOrderDirection(o => o.ProductsTitle, SortDirection.GetValueOrDefault());

            case CampaignSortOptions.Name:
                return query.OrderByWithOrderDirection(o => o.Name, SortDirection.GetValueOrDefault());

            case CampaignSortOptions.CreatedAt:
                // The timestamps default to DESC when SortDirection is null, so the most recently
                // created campaigns come first. An explicit direction still wins.
                return query.OrderByWithOrderDirection(o => o.CreatedAt, SortDirection.GetValueOrDefault(SortOptionsDirection.DESC));

            case CampaignSortOptions.UpdatedAt:
                return query.OrderByWithOrderDirection(o => o.UpdatedAt, SortDirection.GetValueOrDefault(SortOptionsDirection.DESC));

            case CampaignSortOptions.Type:
                // Type ignores SortDirection and always orders ascending.
                return query.OrderByWithOrderDirection(o => o.Type, SortOptionsDirection.ASC);

            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
