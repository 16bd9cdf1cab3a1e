namespace Campaign.Storage.AdditionalRewards;

/// <summary>
/// Met when the campaign's total cashback reaches MoreOrEqualTo.
/// </summary>
public class TotalCampaignCashbackCondition
{
    public long MoreOrEqualTo { get; set; }
}
