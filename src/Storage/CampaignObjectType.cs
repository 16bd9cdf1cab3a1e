/*
 * Campaign object kinds; Unknown comes first, so it is the default value.
 */
namespace Campaign.Storage;

public enum CampaignObjectType
{
    Unknown,
    ReceiptItem,
    ProgressByReceiptRewardByItems,
    Receipt,
    AdditionalCampaign,
    GroupCampaign,
    Defect,
    BrandShop,
    Metro
}
