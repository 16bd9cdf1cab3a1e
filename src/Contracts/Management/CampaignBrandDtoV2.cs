namespace Campaign.Management.Contracts;

/// <summary>
/// Named only by an alias in CampaignManager.Helpers.cs; no code reads it.
/// </summary>
public class CampaignBrandDtoV2
{
}
