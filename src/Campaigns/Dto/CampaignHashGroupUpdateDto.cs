/*
 * Holds replacement hash values, and the count of shorter cells, for the hash group with this Id.
 */
namespace Campaign.Management.Campaigns.Dto;

public class CampaignHashGroupUpdateDto
{
    public Guid Id { get; set; }

    public string[] HashValues { get; set; } = [];

    public int NonFixedSizeHashValuesCount { get; set; }
}
