/*
 * Sort keys for campaign owner lists: creation time or name.
 */
namespace Campaign.Management.Owners;

public enum CampaignOwnersSortOptions
{
    CreatedAt,
    Name
}
