// Stands in for the Retailers service's handler of the retailers groups GetPage query: the asked groups, paged as asked.
using Core.Contracts.Http;
using MediatR;

namespace Platform.Retailers.Contracts.RetailersGroups.GetPage;

public class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<RetailersGroup>>
{
    private readonly RetailersGroupsData _retailersGroups;

    public QueryHandler(RetailersGroupsData retailersGroups) => _retailersGroups = retailersGroups;

    /// <summary>
    /// Page is zero-based.
    /// </summary>
    public Task<PageableReadOnlyCollection<RetailersGroup>> Handle(Query request, CancellationToken cancellationToken)
    {
        var found = _retailersGroups.Groups.Where(x => request.Ids.Contains(x.Id)).ToList();
        var pageCount = (int)request.PageCount;
        return Task.FromResult(new PageableReadOnlyCollection<RetailersGroup>(
            (uint)found.Count, found.Skip((int)Math.Min((long)request.Page * pageCount, int.MaxValue)).Take(pageCount)));
    }
}
