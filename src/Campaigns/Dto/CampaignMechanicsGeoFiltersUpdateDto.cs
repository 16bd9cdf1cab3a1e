using Campaign.Storage;

namespace Campaign.Management.Campaigns.Dto;

/// <summary>
/// Replaces the filter rows of the mechanic with this Id (a CampaignMechanics id). New rows leave Id out.
/// </summary>
public class CampaignMechanicsGeoFiltersUpdateDto
{
    public Guid Id { get; set; }

    public List<FilterMechanicsGeoObject>? FilterMechanicsGeoObjectsUpsert { get; set; }

    public List<FilterMechanicsRetailer>? FilterMechanicsRetailersUpsert { get; set; }
}
