/*
 * Holds a campaign's additional groups in Items, which is empty by default.
 */
using Campaign.Management.Campaigns;

namespace Campaign.Management.Contracts;

public class CampaignDtoAdditionalList
{
    public IReadOnlyCollection<CampaignDtoAdditionalGroup> Items { get; set; } = [];
}
