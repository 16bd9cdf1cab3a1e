namespace Campaign.Management.Contracts.AcceptGroups;

/// <summary>
/// A page of accept groups whose name contains Name, sorted by SortBy.
/// </summary>
public class GetAcceptGroupsPageRequest : IPagingOptions,
    IQueryableSortOptions<Storage.AcceptGroup, GetAcceptGroupsPageRequest.SortType>
{
    uint IPagingOptions.MinPageCount => 1;
    uint IPagingOptions.MaxPageCount => 100;
    uint IPagingOptions.DefaultPageCount => 10;
    public uint Page { get; set; }
    public uint? PageCount { get; set; }

    public string? Name { get; set; }
    public SortType SortBy { get; set; }
    public SortOptionsDirection? SortDirection { get; set; }

    public IOrderedQueryable<Storage.AcceptGroup> SortQueryable(IQueryable<Storage.AcceptGroup> source)
    {
        // Without a direction, Name sorts ascending and CreatedAt descending. Id keeps equal keys in a stable order across pages.
        return (SortBy == SortType.CreatedAt
                ? source.OrderByWithOrderDirection(x => x.CreatedAt, SortDirection ?? SortOptionsDirection.Desc)
                : source.OrderByWithOrderDirection(x => x.Name, SortDirection ?? SortOptionsDirection.Asc))
            .ThenBy(x => x.Id);
    }

    public enum SortType
    {
        Name,
        CreatedAt
    }
}
