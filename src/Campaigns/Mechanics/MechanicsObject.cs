namespace Campaign.Management.Campaigns.Mechanics;

/// <summary>
/// What a mechanics counts.
/// </summary>
public enum MechanicsObject
{
}
