namespace Campaign.Management.Campaigns.Mechanics;

/// <summary>
/// How a stage reward is rounded.
/// </summary>
public enum RewardRoundingStrategy
{
}
