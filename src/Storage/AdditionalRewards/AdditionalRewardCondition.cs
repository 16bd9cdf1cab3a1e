/*
 * Holds the single condition kind: total campaign cashback.
 */
namespace Campaign.Storage.AdditionalRewards;

public class AdditionalRewardCondition
{
    public TotalCampaignCashbackCondition? TotalCampaignCashback { get; set; }
}
