/*
 * Requires only a non-empty CampaignProductCode, a subset of what CampaignDtoFacetGroupValidator
 * checks.
 */
using FluentValidation;

namespace Campaign.Management.Campaigns.Validation;

public class CampaignDtoFacetGroupPreValidator : AbstractValidator<CampaignDtoFacetGroup>
{
    public CampaignDtoFacetGroupPreValidator()
    {
        RuleFor(x => x.CampaignProductCode)
            .NotEmpty()
            .WithMessage("missing");
    }
}
