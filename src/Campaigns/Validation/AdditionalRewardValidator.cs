/*
 * Validates an additional reward. On must be present with a TotalCampaignCashback threshold above
 * zero, and Issue must name an artifact pool whose id is not the empty Guid.
 */
using Campaign.Storage.AdditionalRewards;
using Campaign.Storage.AdditionalRewards.Artifacts;
using FluentValidation;

namespace Campaign.Management.Campaigns.Validation;

public sealed class AdditionalRewardValidator : AbstractValidator<AdditionalReward>
{
    /// <summary>
    /// Both rules use CascadeMode.Stop, so a null On or Issue reports only "missing". The Must
    /// lambdas, which dereference those values, never run in that case.
    /// </summary>
    public AdditionalRewardValidator()
    {
        // On condition
        RuleFor(r => r.On).Cascade(CascadeMode.Stop)
            .NotNull()
            .WithMessage("missing")
            .Must(v => v.TotalCampaignCashback != null && v.TotalCampaignCashback.MoreOrEqualTo > 0)
            .WithMessage("invalid");

        // Stuff for issuance

        RuleFor(r => r.Issue).Cascade(CascadeMode.Stop)
            .NotNull()
            .WithMessage("missing")
            .Must(v => v.Artifact?.FromArtifactPool != null && v.Artifact.FromArtifactPool.Id != default)
            .WithMessage("invalid");
    }
}
