/*
 * Campaign types; VisibleAndCounting comes first, so it is the default value.
 */
namespace Campaign.Storage;

public enum CampaignType
{
    VisibleAndCounting,
    VisibleOnly,
    CountingOnly,
    Partner,
    TimeLimited,
    Unlimited
}
