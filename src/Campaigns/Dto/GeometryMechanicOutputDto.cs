/*
 * One mechanic as output, with its optional type code, optional feature collection geometry and
 * retailer filters.
 */
using NetTopologySuite.Features;

namespace Campaign.Management.Campaigns.Dto;

public class GeometryMechanicOutputDto
{
    public string Code { get; set; }

    public string? MechanicsTypeCode { get; set; }

    public FeatureCollection? FilterGeometry { get; set; }

    public FilterRetailerOutputDto[] FilterRetailers { get; set; }
}
