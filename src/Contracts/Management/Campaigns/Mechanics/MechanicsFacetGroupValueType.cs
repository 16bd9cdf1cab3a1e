namespace Campaign.Management.Contracts.Campaigns.Mechanics;

/// <summary>
/// What a mechanics counts in its product groups: money spent or units (uids) bought.
/// </summary>
public enum MechanicsFacetGroupValueType
{
    Money,
    Uids,
}
