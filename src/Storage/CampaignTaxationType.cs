/*
 * Enum type for a campaign's taxation kind.
 */
namespace Campaign.Storage;

public enum CampaignTaxationType
{
}
