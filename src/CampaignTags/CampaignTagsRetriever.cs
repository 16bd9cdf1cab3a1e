/*
 * Returns a page of campaign tags whose names start with the requested text, as id and name pairs.
 * The same request object supplies the filter text, the sort options and the paging options.
 */
using Campaign.Storage;
using Core.Contracts.Http;
using Core.Storage.EntityFrameworkCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.CampaignTags;

/// <summary>
/// Реализация получения тэгов кампаний.
/// </summary>
public class CampaignTagsRetriever : ICampaignTagsRetriever
{
    private readonly CampaignDbContext _campaignDbContext;

    /// <summary>
    /// Конструктор.
    /// </summary>
    public CampaignTagsRetriever(CampaignDbContext campaignDbContext)
    {
        _campaignDbContext = campaignDbContext;
    }

    /// <inheritdoc />

    public async Task<PageableReadOnlyCollection<IdNameDto>> GetSuggestions(GetCampaignTagsSuggestionsRequest request,
        CancellationToken ct = default)
    {
        // Normalizes the prefix in place, so the caller's request object is changed. A null or
        // blank Name becomes empty, and the pattern "%" then matches every tag with a non-null
        // name.
        request.Name = request.Name?.Trim().ToLowerInvariant() ?? string.Empty;
        return await _campaignDbContext.CampaignTags
            .Where(o => EF.Functions.Like(o.Name, $"{request.Name}%"))
            .SortWithOptions(request)
            .Select(o => new IdNameDto { Id = o.Id, Name = o.Name })
            .ToPageableReadOnlyCollectionAsync(request, ct);
    }
}
