/*
 * One mechanic's filter input: its code, optional geometry and retailer filters.
 */
using Campaign.Management.Campaigns.Dto;
using NetTopologySuite.Features;

namespace Campaign.Management.Campaigns.GeoFilters.Dto;

public sealed record CampaignGeoFilterInput(
    string MechanicCode,
    FeatureCollection? Geometry,
    IReadOnlyCollection<FilterRetailerInputDto> Retailers);
