/*
 * Answers a paged campaign search with two database queries, one for the match count and one for
 * the page of rows. Handle starts from the untracked campaigns set passed through NotDeleted and
 * adds a filter for each criterion the request sets. It then counts the matches, sorts, skips to
 * the requested page and projects each row to its id, code and name. The total and the page rows
 * are returned together.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Core.Contracts;

using Microsoft.EntityFrameworkCore;

using static Core.Contracts.CastingExtensions;
using static Core.Storage.EntityFrameworkCore.CommonInterfacesEntityExtensions;

namespace Campaign.Management.Campaigns.GetSuggestionsPage;

public sealed class QueryHandler
{
    private readonly Storage.CampaignDbContext _dbContext;

    public QueryHandler(Storage.CampaignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<PageableReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
    {
        // Page and page size come from GetNormalizedValues, not straight from the request.
        var (page, pageSize) = request
                              .As<IPageableRequest>()
                              .GetNormalizedValues();

        var query = _dbContext.Campaigns
                              .AsQueryable()
                              .AsNoTracking()
                              .NotDeleted();

        if (request.Codes is not null)
        {
            query = query.Where(x => request.Codes.Contains(x.Code));
        }
        
        if (request.CodeStartsWith is not null)
        {
            // Case-insensitive prefix match: CodeStartsWith "ab" builds the pattern "ab%", which
            // matches "ABC1".
            query = query.Where(x => EF.Functions.ILike(x.Code, string.Format("{0}%", request.CodeStartsWith)));
        }
        
        if (request.ActualOn is not null)
        {
            query = query.Where(c => c.StartedAt
                                      <= request.ActualOn
                                   && c.FinishedAt
                                      >= request.ActualOn);
        }
        
        // Only true adds this filter; false and null both leave types unfiltered.
        if (request.IsProcessable is not null && (bool)request.IsProcessable)
        {
            query = query.Where(c => c.Type == Storage.CampaignType.TimeLimited 
                                  || c.Type == Storage.CampaignType.Unlimited);
        }
        
        if (request.PublisherId is {} publisherId)
        {
            // A campaign matches only through a publisher link whose DeletedAt is null.
            query = query.Where(c => c.PublisherCampaigns.Any(pc => pc.PublisherId == request.PublisherId
                                                                    && pc.DeletedAt == default(DateTime?)));
        }

        // The count runs before sorting and paging, so it covers every match, not just this page.
        var totalCount = (uint)await query.CountAsync(cancellationToken);

        // Any sort other than UpdatedAt falls back to CreatedAt, and any direction other than
        // Ascending sorts descending.
        query = request.SortBy switch
        {
            Query.SortType.UpdatedAt => request.SortDirection == SortDirectionType.Ascending
                                            ? query.OrderBy(c => c.UpdatedAt)
                                            : query.OrderByDescending(c => c.UpdatedAt),
            _ => request.SortDirection == SortDirectionType.Ascending
                     ? query.OrderBy(c => c.CreatedAt)
                     : query.OrderByDescending(c => c.CreatedAt)
        };

        // With page 2 and page size 20, this skips 40 rows and takes rows 41 to 60.
        query = query.Skip((int)(page * pageSize)).Take((int)pageSize);

        var result = await query.Select(x => new ResultElement(x.Id, x.Code, x.Name))
                                .ToArrayAsync(cancellationToken);

        return new PageableReadOnlyCollection<ResultElement>(totalCount, result);
    }
}
