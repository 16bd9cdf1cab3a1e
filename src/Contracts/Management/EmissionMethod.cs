namespace Campaign.Management.Contracts;

/// <summary>
/// How a campaign's rewards are issued; stored on the campaign as its number.
/// </summary>
public enum EmissionMethod
{
}
