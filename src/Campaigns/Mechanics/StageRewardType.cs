namespace Campaign.Management.Campaigns.Mechanics;

/// <summary>
/// What a stage reward is measured in.
/// </summary>
public enum StageRewardType
{
}
