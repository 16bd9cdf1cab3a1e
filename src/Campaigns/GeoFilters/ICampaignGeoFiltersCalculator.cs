/*
 * Contract for covering one mechanic's filter geometry with geohash cells.
 */
using Campaign.Management.Campaigns.GeoFilters.Dto;

namespace Campaign.Management.Campaigns.GeoFilters;

public interface ICampaignGeoFiltersCalculator
{
    Task<CampaignGeoFiltersHashes> GetCampaignGeoFiltersHashes(CampaignGeoFilterInput filter);
}
