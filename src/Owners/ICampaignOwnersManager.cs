/*
 * The campaign owners manager contract; it declares no members.
 */
namespace Campaign.Management.Owners;

public interface ICampaignOwnersManager
{
}
