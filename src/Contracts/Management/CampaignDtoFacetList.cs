/*
 * Holds facet groups in Items, which is empty by default, plus an optional Include list.
 */
using Campaign.Management.Campaigns;

namespace Campaign.Management.Contracts;

public class CampaignDtoFacetList
{
    public IReadOnlyCollection<CampaignDtoFacetGroup> Items { get; set; } = [];
    public IReadOnlyCollection<IdNameDto>? Include { get; set; }
}
