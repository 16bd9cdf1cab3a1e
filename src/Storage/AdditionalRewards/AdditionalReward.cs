namespace Campaign.Storage.AdditionalRewards;

/// <summary>
/// A reward issued once its condition is met; stored in Campaign.AdditionalRewards as JSON.
/// </summary>
public class AdditionalReward
{
    public AdditionalRewardCondition? On { get; set; }
    public AdditionalRewardIssue? Issue { get; set; }
}
