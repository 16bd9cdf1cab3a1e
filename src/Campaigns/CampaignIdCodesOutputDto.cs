/*
 * A campaign's id and code, plus its mechanics' ids and codes and its last update time.
 */
namespace Campaign.Management.Campaigns;

public class CampaignIdCodesOutputDto : IdCodeDto
{
    public IdCodeDto[]? Mechanics { get; set; }

    public DateTime? LastUpdate { get; set; }
}
