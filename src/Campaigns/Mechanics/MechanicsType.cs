namespace Campaign.Management.Campaigns.Mechanics;

/// <summary>
/// Kind of a campaign mechanics.
/// </summary>
public enum MechanicsType
{
    Accumulative,
    Instant,
    InstantRepeatable,
    Stage
}
