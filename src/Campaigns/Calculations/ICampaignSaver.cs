using Campaign.Management.Campaigns.Dto;
using Campaign.Storage;

namespace Campaign.Management.Campaigns.Calculations;

public interface ICampaignSaver
{
    /// <summary>
    /// Stores the campaign (a new one when campaignId is null) with the mechanics and, joined to them by code, the
    /// geo filter carriers.
    /// </summary>
    Task Save(ICollection<CampaignMechanics> mechanics, ICollection<CampaignMechanics> geoFilters, CampaignInputDto input,
        CancellationToken ct, Guid? campaignId = null);
}
