namespace Campaign.Management.Campaigns.Mechanics;

/// <summary>
/// Unit of a Period.
/// </summary>
public enum PeriodUnits
{
}
