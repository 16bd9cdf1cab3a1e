/*
 * Checks how a mass update's inns fields combine: ExceptForInns and OnlyForInns exclude each
 * other, and InnsMode is required exactly when one of them is set.
 */
using FluentValidation;

namespace Campaign.Management.Campaigns.Validation;

public class CampaignBulkUpdateValidator : AbstractValidator<CampaignMassUpdateRequest>
{
    public CampaignBulkUpdateValidator()
    {
        // The two exclusion rules mirror each other, so a request with both lists set fails twice:
        // once named onlyForInns and once named exceptForInns.
        When(x => x.ExceptForInns != null, () =>
        {
            RuleFor(x => x)
            .Must(y => y.OnlyForInns == null)
            .WithMessage("invalid")
            .WithName("onlyForInns");
        });

        When(x => x.OnlyForInns != null, () =>
        {
            RuleFor(x => x)
            .Must(y => y.ExceptForInns == null)
            .WithMessage("invalid")
            .WithName("exceptForInns");
        });

        When(x => x.InnsMode.HasValue, () =>
        {
            RuleFor(x => x)
            .Must(y => y.OnlyForInns != null || y.ExceptForInns != null)
            .WithMessage("invalid")
            .WithName("innsMode");
        });

        // Without InnsMode, both lists must be null. For example, OnlyForInns set alone fails here
        // under the name innsMode.
        When(x => !x.InnsMode.HasValue, () =>
        {
            RuleFor(x => x)
            .Must(y => y.OnlyForInns == null && y.ExceptForInns == null)
            .WithMessage("invalid")
            .WithName("innsMode");
        });
    }
}
