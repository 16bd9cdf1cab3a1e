/*
 * Contract for turning the mechanics of a campaign input into storage rows, with cancellation.
 */
using Campaign.Management.Campaigns.Dto;
using Campaign.Storage;

namespace Campaign.Management.Campaigns.Calculations;

public interface ICampaignMechanicsCalculator
{
    Task<ICollection<CampaignMechanics>> HandleCampaignMechanics(CampaignInputDto input, CancellationToken ct);
}
