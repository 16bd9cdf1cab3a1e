/*
 * Two mechanics kinds; an unset value reads as Stairs, the zero member.
 */
namespace Campaign.Management.Contracts.Campaigns.Mechanics;

public enum CampaignMechanicsType
{
    Stairs,
    Infinity,
}
