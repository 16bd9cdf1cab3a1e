namespace Campaign.Management.Campaigns;

public partial class CampaignManager : ICampaignManager
{
}
