namespace Campaign.Management.Contracts;

/// <summary>
/// Named only by an alias in CampaignManager.3.cs; no code reads it.
/// </summary>
public class CampaignBrandDtoV2
{
}
