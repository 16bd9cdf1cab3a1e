using Campaign.Management.Retailers;

namespace Campaign.Management.Campaigns.Dto;

public class FilterRetailerInputDto
{
    public RetailersFilterTypeDto FilterType { get; set; }

    /// <summary>
    /// Retailer ids, network names, INNs or outlet ids, by FilterType.
    /// </summary>
    public string[] ListContent { get; set; } = [];
}
