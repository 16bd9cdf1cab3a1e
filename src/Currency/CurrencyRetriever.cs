/*
 * Lists the distinct currency codes used by campaigns that start with a trimmed prefix, sorted
 * alphabetically and paged by the request.
 */
using Campaign.Storage;
using Core.Contracts.Http;
using Core.Storage.EntityFrameworkCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Currency;

public class CurrencyRetriever : ICurrencyRetriever
{
    private readonly CampaignDbContext _dbContext;

    public CurrencyRetriever(CampaignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<PageableReadOnlyCollection<IdNameDto>> Get(GetCurrencyPageRequest request)
    {
        var name = request.Name?.Trim() ?? string.Empty;
        // Only Name is filled in each result, and Id keeps its default. Unlike tag suggestions,
        // the prefix is trimmed but its case is left unchanged.
        return await _dbContext.Campaigns
            .Select(o => o.Currency)
            .Distinct()
            .Where(o => EF.Functions.Like(o, $"{name}%"))
            .OrderBy(o => o)
            .Select(o => new IdNameDto { Name = o })
            .ToPageableReadOnlyCollectionAsync(request);
    }
}
