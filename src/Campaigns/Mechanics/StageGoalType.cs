namespace Campaign.Management.Campaigns.Mechanics;

/// <summary>
/// What a stage goal is measured in.
/// </summary>
public enum StageGoalType
{
}
