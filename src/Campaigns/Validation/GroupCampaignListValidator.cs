/*
 * Validates a group campaign: restrictions and a non-empty list of child ids are required, and
 * each child id is checked by ChildCampaignListValidator against the parent campaign id.
 */
using Campaign.Contracts;
using FluentValidation;

namespace Campaign.Management.Campaigns.Validation;

public sealed class GroupCampaignListValidator : AbstractValidator<GroupCampaignDto>
{
    public GroupCampaignListValidator(
        Guid? parentCampaignId,
        Storage.CampaignDbContext campaignDbContext)
    {
        RuleFor(x => x.Restrictions)
            .NotNull()
            .WithMessage("missing");

        RuleFor(x => x.ChildrenCampaignIds)
            .NotNull()
            .NotEmpty()
            .WithMessage("missing");

        // The per-child database checks run only when children exist, so a null or empty list is
        // reported once by the rules above.
        When(x => x.ChildrenCampaignIds?.Count > 0, () =>
        {
            RuleForEach(x => x.ChildrenCampaignIds)
                .SetValidator(new ChildCampaignListValidator(parentCampaignId, campaignDbContext));
        });
    }
}
