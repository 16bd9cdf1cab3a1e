namespace Campaign.Management.Campaigns.GeoFilters.Dto;

/// <summary>
/// The geohash cells that cover a geometry; NonFixedSizeHashValuesCount of them are shorter than the precision.
/// </summary>
public sealed record CampaignGeoFiltersHashes(string[] HashValues, int NonFixedSizeHashValuesCount);
