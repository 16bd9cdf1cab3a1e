/*
 * Output DTO validator that adds no rules of its own and only hands both database contexts to
 * CampaignDtoValidatorBase.
 */
using Campaign.Storage;
using Platform.Publishers.Storage;

namespace Campaign.Management.Campaigns.Validation;

public class CampaignOutputDtoValidator : CampaignDtoValidatorBase
{
    public CampaignOutputDtoValidator(
        CampaignDbContext campaignDbContext,
        PublisherDbContext publisherDbContext
    ) : base(
        campaignDbContext,
        publisherDbContext
    )
    {

    }
}
