// Stands in for the Retailers service's HTTP client for KKT lists: the lists come from configuration ("Retailers:KktLists").
using Core.Contracts.Http;

namespace Platform.Retailers.Internal.Client;

public class KktListClient
{
    public KktListClient(List<KktList> kktLists) => KktLists = kktLists;

    public List<KktList> KktLists { get; }

    /// <summary>
    /// The lists with the given ids, zero-based page of pageSize.
    /// </summary>
    public Task<PageableReadOnlyCollection<KktList>> GetAsync(int page, int pageSize, IEnumerable<Guid> kktListIds)
    {
        var ids = kktListIds.ToHashSet();
        var found = KktLists.Where(x => ids.Contains(x.Id)).ToList();
        return Task.FromResult(new PageableReadOnlyCollection<KktList>(
            (uint)found.Count, found.Skip(page * pageSize).Take(pageSize)));
    }
}
