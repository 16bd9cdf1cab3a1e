namespace Campaign.Management.CampaignTags;

public interface ICampaignTagsRetriever
{
    Task<PageableReadOnlyCollection<IdNameDto>> GetSuggestions(GetCampaignTagsSuggestionsRequest request, CancellationToken ct = default);
}
