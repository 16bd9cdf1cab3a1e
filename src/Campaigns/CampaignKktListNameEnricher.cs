/*
 * Fills in the names of the KKT lists that campaigns reference. It gathers every entry from both
 * list sets, fetches those lists by id page by page, and copies each fetched name onto the
 * matching entries in place.
 */
using System.Collections.Immutable;
using Core.Contracts.Http;
using Platform.Retailers.Internal.Client;

namespace Campaign.Management.Campaigns;

public class CampaignKktListNameEnricher
{
    private readonly KktListClient _client;
    
    public CampaignKktListNameEnricher(
        KktListClient client)
    {
        _client = client;
    }

    public async Task Enrich(IEnumerable<CampaignDto> campaigns)
    {
        var kktListsInCampaigns = campaigns
            .Where(x => x.ExceptForKktLists is not null)
            .SelectMany(x => x.ExceptForKktLists!)
            .Concat(campaigns
                .Where(x => x.OnlyForKktLists is not null)
                .SelectMany(x => x.OnlyForKktLists!))
            .ToImmutableArray();
        var kktListIds = kktListsInCampaigns
            .Select(x => x.Id)
            .Distinct();

        var currentPage = 0;
        var totalPages = 1u;
        var kktListsDictionary = new Dictionary<Guid, KktList>();

        do
        {
            var kktListsResult = await _client.GetAsync(
                currentPage, 1000, kktListIds: kktListIds);
            // Pages hold 1000 items and start at 0. For example, a TotalCount of 2500 gives 3
            // pages (0, 1, 2), while a TotalCount of 0 stops the loop after its single request.
            totalPages = (uint)Math.Ceiling((double) kktListsResult.TotalCount / 1000);
            currentPage++;

            foreach (var kktList in kktListsResult.Items)
            {
                kktListsDictionary.TryAdd(kktList.Id, kktList);
            }
        }
        while (currentPage < totalPages);

        // Entries are not deduplicated, so every entry sharing an id gets the name, and entries
        // whose id was not fetched keep their current name.
        foreach (var kktListInCampaign in kktListsInCampaigns)
        {
            if (kktListsDictionary.TryGetValue(kktListInCampaign.Id, out var kktList))
            {
                kktListInCampaign.Name = kktList.Name;
            }
        }
    }
}
