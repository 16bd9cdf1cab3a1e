/*
 * Extra campaign checks; Campaign.AdditionalValidators stores an array of them.
 */
namespace Campaign.Storage;

public enum AdditionalCampaignValidator
{
    Unknown
}
