/*
 * A campaign image type with an optional list of resolutions.
 */
namespace Campaign.Management.Campaigns;

public class CampaignImage
{
    public CampaignImageType Type { get; set; }
    public string[]? Resolutions { get; set; }
}
