/*
 * Pairs group-level restrictions with the ids of the group's child campaigns.
 */
using Campaign.Contracts;

namespace Campaign.Management.Campaigns;

public class GroupCampaignDto
{
    public GroupCampaignRestrictions Restrictions { get; set; }
    
    public IReadOnlyCollection<Guid> ChildrenCampaignIds { get; set; }
}
