/*
 * Holds the mechanics definitions of a campaign as one list container.
 */
using Campaign.Management.Campaigns;

namespace Campaign.Management.Contracts;

public class CampaignDtoMechanicsList
{
    public IReadOnlyCollection<CampaignDtoMechanicsDefinition> Items { get; set; } = [];
}
