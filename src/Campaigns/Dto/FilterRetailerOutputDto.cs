/*
 * One stored retailer filter as output: its id, its filter type and its list entries.
 */
using Campaign.Management.Retailers;

namespace Campaign.Management.Campaigns.Dto;

public class FilterRetailerOutputDto
{
    public Guid Id { get; set; }

    public RetailersFilterTypeDto FilterType { get; set; }

    public string[] ListContent { get; set; }
}
