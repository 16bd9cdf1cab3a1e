namespace Campaign.Management.Contracts.Campaigns.Mechanics;

/// <summary>
/// What a mechanics' goals are counted in; any value but Count means money.
/// </summary>
public enum CampaignMechanicsValueType
{
    Count,
}
