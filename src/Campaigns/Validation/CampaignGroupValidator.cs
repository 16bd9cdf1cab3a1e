/*
 * Validates a campaign's GroupCampaign: it must be present, and when present it is checked by
 * GroupCampaignListValidator, which receives the parent campaign id and database context given
 * here.
 */
using Campaign.Storage;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Campaigns.Validation;

public sealed class CampaignGroupValidator : AbstractValidator<CampaignDto>
{
    public CampaignGroupValidator(
        Guid? parentCampaignId,
        CampaignDbContext campaignDbContext
    )
    {
        RuleFor(x => x.GroupCampaign)
            .NotNull()
            .WithMessage("missing");

        // The guard keeps the nested rules off a null value, which the NotNull rule above already
        // reports.
        When(x => x.GroupCampaign != null, () =>
        {
            RuleFor(x => x.GroupCampaign)
                .SetValidator(
                    new GroupCampaignListValidator(
                        parentCampaignId,
                        campaignDbContext
                    )
                );
        });
    }
}
