/*
 * Builds a filtered, sorted page of campaigns for a list request. It starts from the base query
 * returned by QueryCampaigns, and each request field that is set adds one Where clause, so all
 * given filters must hold together. The composed query is sorted and paged by the request options,
 * and each item on the page is mapped to a head DTO.
 */
using Campaign.Management.Contracts;
using Campaign.Storage;
using Core.Contracts.Http;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using Core.Storage.EntityFrameworkCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Campaigns;

public partial class CampaignManager
{
    public async Task<PageableReadOnlyCollection<CampaignOutputDto>> FindManyAsync(GetCampaignsPageRequest request,
        CancellationToken ct = default)
    {
        var query = QueryCampaigns();

        if (request.PublisherId != null)
        {
            // Only publisher links with no DeletedAt count, so a campaign whose link to this
            // publisher was soft-deleted is left out.
            query = query.Where(o => o.PublisherCampaigns.Where(pc => pc.DeletedAt == null)
                .Select(pc => pc.PublisherId)
                .Contains(request.PublisherId.Value));
        }

        // Both date bounds are inclusive, and giving only one side leaves the range open on the
        // other.
        if (request.StartedAtFrom != null)
            query = query.Where(o => o.StartedAt >= request.StartedAtFrom.Value);

        if (request.StartedAtTo != null)
            query = query.Where(o => o.StartedAt <= request.StartedAtTo.Value);

        if (request.FinishedAtFrom != null)
            query = query.Where(o => o.FinishedAt >= request.FinishedAtFrom!.Value);

        if (request.FinishedAtTo != null)
            query = query.Where(o => o.FinishedAt <= request.FinishedAtTo!.Value);

        // Both enums are compared by numeric value, so the request enum and the storage enum must
        // keep matching numbers.
        if (request.Type != null)
            query = query.Where(o => (int)o.Type == (int)request.Type);

        if (request.ObjectType != null)
            query = query.Where(x => (int)x.ObjectType == (int)request.ObjectType);

        // ILike does a case-insensitive match, and the surrounding % makes it a substring search,
        // so "sum" matches "Summer Sale".
        if (!string.IsNullOrWhiteSpace(request.Code))
            query = query.Where(o => EF.Functions.ILike(o.Code, $"%{request.Code}%"));

        if (!string.IsNullOrWhiteSpace(request.Name))
            query = query.Where(o => EF.Functions.ILike(o.Name, $"%{request.Name}%"));
        
        if (!string.IsNullOrWhiteSpace(request.ProductsTitle))
            query = query.Where(o => EF.Functions.ILike(o.ProductsTitle!, $"%{request.ProductsTitle}%"));

        if (request.IncludeTags != null && request.IncludeTags.NotEmpty())
        {
            // Each tag adds its own Any, so a campaign must carry every listed tag, not just one
            // of them.
            foreach (var pageQueryIncludeTag in request.IncludeTags)
            {
                query = query.Where(x => x.CampaignCampaignTags.Any(t => t.Tag.Name == pageQueryIncludeTag));
            }
        }
        
        if (request.ExcludeTags != null && request.ExcludeTags.NotEmpty())
        {
            foreach (var pageQueryExcludeTag in request.ExcludeTags)
            {
                // A campaign carrying any one of the excluded tags is dropped.
                query = query.Where(x => x.CampaignCampaignTags.Any(t => t.Tag.Name == pageQueryExcludeTag) == false);
            }
        }
        
        if (request.OwnerIds.NotEmpty()) query = query.Where(o => request.OwnerIds.Contains(o.OwnerId!.Value));
        if (request.BrandIds.NotEmpty()) query = query.Where(o => request.BrandIds.Contains(o.BrandId!.Value));
        if (request.BrandNames.NotEmpty()) query = query.Where(o => request.BrandNames.Contains(o.Brand!.Name));
        
        // Only accept-group links with no DeletedAt count.
        if (request.AcceptGroupId != null)
            query = query.Where(o =>
                o.CampaignAcceptGroups.Any(x => x.AcceptGroupId == request.AcceptGroupId && x.DeletedAt == null));

        // Sorting is applied before paging so that page boundaries follow the requested order.
        var page = await query
            .SortWithOptions(request)
            .ToPageableReadOnlyCollectionAsync(request, ct);

        return page.Select(CampaignStorageEntityToHeadDto);
    }
}
