namespace Campaign.Management.Owners;

public interface ICampaignOwnersManager
{
    Task<PageableReadOnlyCollection<CampaignOwner>> Get(GetCampaignOwnersPageableRequest pageableRequest, CancellationToken ct = default);
    Task<CampaignOwner> Get(Guid id, CancellationToken ct = default);
    Task<PageableReadOnlyCollection<IdNameDto>> GetSuggest(GetCampaignOwnersPageableRequest pageableRequest, CancellationToken ct = default);
    Task<CampaignOwner> Create(CreateOrUpdateCampaignOwnerRequest request);
    Task<CampaignOwner> Update(Guid id, CreateOrUpdateCampaignOwnerRequest request);
    Task Delete(Guid id);
}
