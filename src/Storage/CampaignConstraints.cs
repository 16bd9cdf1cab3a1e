namespace Campaign.Storage;

/// <summary>
/// Campaign constraints, stored as JSON text.
/// </summary>
public class CampaignConstraints
{
}
