/*
 * Campaign status: Draft, which comes first and so is the default value, or Active.
 */
namespace Campaign.Storage;

public enum CampaignStatus
{
    Draft,
    Active
}
