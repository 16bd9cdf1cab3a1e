namespace Campaign.Management.Contracts;

/// <summary>
/// The KKT lists a campaign is limited to (Include) and those it leaves out (Exclude).
/// </summary>
public class CampaignDtoKktLists
{
    public IdNameList Include { get; set; } = new();
    public IdNameList? Exclude { get; set; }
}
