using Core.Contracts;
using MediatR;

namespace Campaign.Management.Contracts.Campaigns.GetPage;

/// <summary>
/// A page of campaigns, optionally only those that include or exclude one of the given retailer groups.
/// </summary>
public class Query : IRequest<PageableReadOnlyCollection<Campaign>>, IPageableRequest
{
    public uint Page { get; set; }
    public uint? PageCount { get; set; }

    /// <summary>
    /// Null means no filter; an empty list matches no campaign.
    /// </summary>
    public IReadOnlyCollection<Guid>? RetailersGroupsIds { get; set; }

    public SortType SortBy { get; set; }

    /// <summary>
    /// Anything but Asc sorts descending.
    /// </summary>
    public SortDirectionType? SortDirection { get; set; }

    public enum SortType
    {
        CreatedAt,
        UpdatedAt
    }
}
