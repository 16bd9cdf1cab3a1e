/*
 * Validates a mechanics definition by giving the code, name and type fields fixed message keys,
 * checking the stage list against the mechanics type, and then checking each stage with the stage
 * validator.
 */
using Campaign.Management.Campaigns.Mechanics;
using FluentValidation;
using FluentValidation.Results;
using System;
using System.Text.RegularExpressions;

namespace Campaign.Management.Campaigns.Validation;
public class CampaignDtoMechanicsDefinitionValidator : AbstractValidator<CampaignDtoMechanicsDefinition>
{
  public CampaignDtoMechanicsDefinitionValidator()
  {
    // Code must be 1 to 100 letters, digits, hyphens or underscores, so "promo_2" passes and
    // "promo 2" fails with invalid.
    RuleFor(x => x.Code).
      NotNull().
      WithMessage("missing").
      NotEmpty().
      WithMessage("invalid").
      MaximumLength(100).
      WithMessage("tooLong").
      Matches(@"^[a-zA-Z\d\-_]+$", RegexOptions.Compiled).
      WithMessage("invalid");

    RuleFor(x => x.Name).
      MaximumLength(100).
      WithMessage("tooLong");

    RuleFor(x => x.Type)
      .NotNull()
      .WithMessage("missing");

    RuleFor(x => x.StageGoalType)
      .NotNull()
      .WithMessage("missing");

    RuleFor(x => x.StageRewardType)
      .NotNull()
      .WithMessage("invalid");

    When(o => o.Type == MechanicsType.Accumulative || o.Type == MechanicsType.Instant, () =>
    {
      RuleFor(x => x.Stages)
        .NotNull()
        .WithMessage("missing")
        .NotEmpty()
        .WithMessage("empty");
    });

    When(o => o.Type == MechanicsType.InstantRepeatable, () =>
    {
      // Stop keeps Must from reading Count on a null or empty list, and two stages fail with
      // invalid.
      RuleFor(x => x.Stages).Cascade(CascadeMode.Stop)
        .NotNull()
        .WithMessage("missing")
        .NotEmpty()
        .WithMessage("empty")
        .Must(o => o.Count == 1)
        .WithMessage("invalid");
    });

    RuleForEach(x => x.Stages)
      .SetValidator(new CampaignDtoStageValidator());
  }
}
