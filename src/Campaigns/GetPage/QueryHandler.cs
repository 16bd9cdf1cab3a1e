/*
 * Returns one page of non-deleted campaigns, read without change tracking, optionally limited to
 * those whose include or exclude retailer-group lists share an id with the request, plus the count
 * of all matches before paging.
 */
using Campaign.Management.Contracts.Campaigns.GetPage;
using Core.Contracts;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Campaign.Storage;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Campaign.Management.Campaigns.GetPage;

/// <inheritdoc />
public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<Contracts.Campaigns.Campaign>>
{
	private readonly CampaignDbContext _dbContext;

	/// <inheritdoc />
	public QueryHandler(CampaignDbContext dbContext) => _dbContext = dbContext;

	/// <inheritdoc />
	public async Task<PageableReadOnlyCollection<Contracts.Campaigns.Campaign>> Handle(Query request,
		CancellationToken cancellationToken)
	{
		var (page, pageCount) = request.As<IPageableRequest>().GetNormalizedValues();
		var queryable = _dbContext.Campaigns.AsNoTracking().NotDeleted().AsQueryable();
		if (request.RetailersGroupsIds != null)
		{
			// A non-null but empty id list matches no campaign, because every intersection is
			// empty.
			queryable = queryable.Where(x =>
				x.IncludeRetailersGroupsIds.Intersect(request.RetailersGroupsIds).Any()
				|| x.ExcludeRetailersGroupsIds.Intersect(request.RetailersGroupsIds).Any());
		}

		// Counted before ordering and paging, so the total covers every filtered campaign, not
		// just this page.
		var totalCount = (uint)await queryable.CountAsync(cancellationToken);
		// Sorts by UpdatedAt only when asked and by CreatedAt otherwise; any direction other than
		// Asc sorts descending. Page is zero-based, so page 2 with pageCount 20 skips 40 rows and
		// takes 20.
		queryable = (request.SortBy == Query.SortType.UpdatedAt
			? request.SortDirection == SortDirectionType.Asc
				? queryable.OrderBy(x => x.UpdatedAt)
				: queryable.OrderByDescending(x => x.UpdatedAt)
			: request.SortDirection == SortDirectionType.Asc
				? queryable.OrderBy(x => x.CreatedAt)
				: queryable.OrderByDescending(x => x.CreatedAt)
		).Skip((int)(page * pageCount)).Take((int)pageCount);
		var result = await queryable.ToArrayAsync(cancellationToken);
		// Null include or exclude arrays become empty arrays in the result.
		return new PageableReadOnlyCollection<Contracts.Campaigns.Campaign>(totalCount,
			result.Select(x => new Contracts.Campaigns.Campaign(x.Id, x.Code,
				x.IncludeRetailersGroupsIds ?? Array.Empty<Guid>(), x.ExcludeRetailersGroupsIds ?? Array.Empty<Guid>(),
				x.CreatedAt, x.UpdatedAt)));
	}
}
