// Stands in for the Retailers service's query Platform.Retailers.Contracts.RetailersGroups.GetPage.Query.
using Core.Contracts.Http;
using MediatR;

namespace Platform.Retailers.Contracts.RetailersGroups.GetPage;

public class Query : IRequest<PageableReadOnlyCollection<RetailersGroup>>
{
    public Query(IReadOnlyCollection<Guid> ids) => Ids = ids;

    public IReadOnlyCollection<Guid> Ids { get; }

    public uint Page { get; set; }

    public uint PageCount { get; set; }
}
