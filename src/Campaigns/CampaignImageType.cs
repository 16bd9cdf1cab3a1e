namespace Campaign.Management.Campaigns;

/// <summary>
/// Kind of a campaign image.
/// </summary>
public enum CampaignImageType
{
}
