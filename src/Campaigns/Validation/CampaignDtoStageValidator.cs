/*
 * Requires each stage to carry both a goal and a reward, and reports missing for whichever one is
 * null.
 */
using FluentValidation;
using FluentValidation.Results;

namespace Campaign.Management.Campaigns.Validation;
public class CampaignDtoStageValidator : AbstractValidator<CampaignDtoStage>
{
  public CampaignDtoStageValidator()
  {
    RuleFor(x => x.Goal)
      .NotNull()
      .WithMessage("missing");

    RuleFor(x => x.Reward)
      .NotNull()
      .WithMessage("missing");
  }
}
