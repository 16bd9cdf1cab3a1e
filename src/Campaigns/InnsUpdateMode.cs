namespace Campaign.Management.Campaigns;

/// <summary>
/// How a mass update treats the INN lists.
/// </summary>
public enum InnsUpdateMode
{
    Add,
    Remove,
    Default,
    Replace
}
