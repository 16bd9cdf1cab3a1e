namespace Campaign.Management.Campaigns;

/// <summary>
/// How a mass update treats the campaigns' publishers: Default replaces them with the requested ones.
/// </summary>
public enum CampaignPublishersUpdateMode
{
    Default,
    Add,
    Remove
}
