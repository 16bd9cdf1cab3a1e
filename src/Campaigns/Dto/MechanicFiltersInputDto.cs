using NetTopologySuite.Features;

namespace Campaign.Management.Campaigns.Dto;

/// <summary>
/// The geo and retailer filters of the mechanic with the code MechanicCode.
/// </summary>
public class MechanicFiltersInputDto
{
    public string MechanicCode { get; set; }

    public FeatureCollection? FilterGeometry { get; set; }

    public IReadOnlyCollection<FilterRetailerInputDto>? FilterRetailers { get; set; }
}
