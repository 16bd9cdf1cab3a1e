namespace Campaign.Storage;

/// <summary>The campaign's state under the geo part's name; the same numbers as CampaignStatus.</summary>
public enum CampaignState
{
    Draft = CampaignStatus.Draft,
    Active = CampaignStatus.Active
}
