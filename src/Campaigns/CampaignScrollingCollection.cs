/*
 * Fixes ScrollingCollection to campaign output items and CampaignsCursor, passing both unchanged
 * to the base constructor.
 */
namespace Campaign.Management.Campaigns;

public class CampaignScrollingCollection
    : ScrollingCollection<CampaignOutputDto, CampaignsCursor>
{
    public CampaignScrollingCollection(
        IReadOnlyList<CampaignOutputDto> items,
        CampaignsCursor forwardCursor)
        : base(items, forwardCursor) { }
}
