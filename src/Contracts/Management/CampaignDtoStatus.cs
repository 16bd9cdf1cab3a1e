/*
 * Three states a campaign list row can report; unset reads as Active.
 */
namespace Campaign.Management.Contracts;

public enum CampaignDtoStatus
{
    Active,
    Paused,
    Deleted,
}
