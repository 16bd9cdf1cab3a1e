using Campaign.Management.Contracts.AcceptGroups;

namespace Campaign.Management.AcceptGroups;

public interface IAcceptGroupManager
{
    Task<PageableReadOnlyCollection<IdNameDto>> GetSuggest(GetAcceptGroupsSuggestionRequest request, CancellationToken ct = new());
    Task<GetAcceptGroupsPageResponseElement> Get(Guid id, CancellationToken ct = new());
    Task<PageableReadOnlyCollection<GetAcceptGroupsPageResponseElement>> GetPage(GetAcceptGroupsPageRequest request, CancellationToken ct = new());
    Task<GetAcceptGroupsPageResponseElement> Create(CreateAcceptGroupRequest request);
    Task<GetAcceptGroupsPageResponseElement> Update(Guid id, CreateAcceptGroupRequest request);
    Task Delete(Guid id);
}
