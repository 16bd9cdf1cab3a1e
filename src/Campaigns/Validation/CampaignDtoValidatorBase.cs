/*
 * Validates an incoming campaign DTO with FluentValidation rules that are all registered in the
 * constructor. Most rules depend on the campaign Type and ObjectType, so the same DTO meets
 * different requirements for visible, counting or group campaigns. The owner, brand and
 * accept-group rules query the campaign database asynchronously, and the publisher rule hands its
 * checks to a nested validator built on the publisher context, so the validator has to be run with
 * ValidateAsync. The private helper checks that mechanics switch definitions refer only to
 * mechanics codes present on the same DTO.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using Campaign.Management.Campaigns.Mechanics;
using Campaign.Storage;
using Campaign.Storage.AdditionalRewards;
using Campaign.Storage.CampaignMechanicsSwitching;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using Cronos;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Platform.Publishers.Storage;

namespace Campaign.Management.Campaigns.Validation;

/// <summary>
/// Abstract base for campaign validators; every rule below applies to each validator derived from
/// it.
/// </summary>
public abstract class CampaignDtoValidatorBase : AbstractValidator<CampaignDto>
{
	protected CampaignDtoValidatorBase(CampaignDbContext campaignDbContext, PublisherDbContext publisherDbContext)
	{
		RuleFor(x => x.Status).NotNull().WithMessage("missing");
	
		// Codes may hold only ASCII letters, digits, hyphens and underscores, so "promo_A-1"
		// passes and "promo A" fails on the space.
		RuleFor(x => x.Code)
			.NotEmpty()
			.WithMessage("missing")
			.MaximumLength(100)
			.WithMessage("tooLong")
			.Matches(@"^[a-zA-Z\d\-_]+$", RegexOptions.Compiled)
			.WithMessage("invalid");
	
		RuleFor(x => x.Name)
			.NotEmpty()
			.WithMessage("missing")
			.MaximumLength(100)
			.WithMessage("tooLong");
	
		RuleFor(x => x.StartedAt)
			.NotEmpty()
			.WithMessage("missing");
	
		RuleFor(x => x.FinishedAt)
			.NotNull()
			.WithMessage("missing");

		// Null ObjectType becomes Unknown and null PublisherIds becomes an empty array, so the
		// nested publisher validator always gets a complete model.
		RuleFor(x => new PublishersCollectionValidator.PublishersValidationModel(
				x.ObjectType ?? CampaignObjectType.Unknown,
				x.PublisherIds == null
					? Array.Empty<Guid>()
					: x.PublisherIds.Items))
			.SetValidator(new PublishersCollectionValidator(publisherDbContext));
        
		RuleForEach(x => x.OnlyForInns)
			.MaximumLength(15)
			.WithMessage("invalid");
	
		// The rule passes when there is no owner or its Id is null; a given Id must match a
		// non-deleted owner row.
		RuleFor(o => o.Owner)
			.MustAsync(async (o, ct) => o is not { Id: not null } || await campaignDbContext.CampaignOwners.NotDeleted()
				.AnyAsync(owner => owner.Id == o.Id, ct))
			.WithMessage("invalid");
	
		// Same check as for the owner, against non-deleted brands.
		RuleFor(o => o.Brand)
			.MustAsync(async (o, ct) => o is not { Id: not null } || await campaignDbContext.Brands.NotDeleted()
				.AnyAsync(brand => brand.Id == o.Id, ct))
			.WithMessage("invalid");
	
		When(o => o.Type == CampaignType.VisibleAndCounting, () => {
			RuleFor(o => o.ObjectType)
				.NotNull().WithMessage("missing")
				.NotEqual(CampaignObjectType.Unknown).WithMessage("invalid");
            
			// Group campaigns skip every mechanics rule in this block.
			When(x => x.ObjectType != CampaignObjectType.GroupCampaign, () => {
				RuleForEach(x => x.Mechanics)
					.NotNull().WithMessage("missing")
					.SetValidator(new CampaignDtoMechanicsDefinitionValidator());

				// Mechanics with a null code are ignored; codes A, A, B give A a count of 2 and
				// fail with "duplicate".
				RuleFor(x => x.Mechanics)
					.Must(x => !x
						.Where(y => y?.Code != null)
						.GroupBy(y => y.Code)
						.ToImmutableDictionary(y => y.Key, y => y.Count())
						.Any(y => y.Value > 1))
                    .WithMessage("duplicate");
                
				// Exactly one mechanics must be the default, so lists with no default or with two
				// defaults both fail.
				RuleFor(x => x.Mechanics)
					.Must(x => x.Count(y => y?.IsDefault == true) == 1)
                    .WithMessage("invalid");
			});
            
			When(x => x.SwitchPeriod != null, () =>
			{
                RuleFor(x => x.SwitchPeriod)
                    .Must(x =>
                    {
                        try
                        {
                            CronExpression.Parse(x, CronFormat.IncludeSeconds);
                        }
                        catch (Exception)
                        {
                            return false;
                        }

                        return true;
                    })
                    .WithMessage("invalid");
			});
            
			// Switch definitions are checked only when present; see ContainProperMechanicsCodes
			// for the rule.
			RuleFor(x => x.MechanicsSwitchDefinition!)
				.Must(ContainProperMechanicsCodes)
				.WithMessage("invalid")
				.When(x => x.MechanicsSwitchDefinition != null);
            
			// Item-based object types also need a products title, and their facet groups are
			// checked against the campaign database.
			When(o => o.ObjectType is CampaignObjectType.ReceiptItem or CampaignObjectType.ProgressByReceiptRewardByItems, () => {
				RuleFor(o => o.ProductsTitle)
					.NotEmpty().WithMessage("missing");
				
				RuleFor(x => x.FacetGroups)
					.SetValidator(new FacetGroupCollectionValidator(campaignDbContext));
			});
	
			// Currency must be between 2 and 10 characters long.
			RuleFor(x => x.Currency)
				.NotNull().WithMessage("missing")
				.MinimumLength(2).WithMessage("invalid")
				.MaximumLength(10).WithMessage("invalid");

			// Group campaigns carry no budget of their own, so it must be exactly 0.
			When(x => x.ObjectType == CampaignObjectType.GroupCampaign, () => {
				RuleFor(o => o.Budget)
					.NotNull().WithMessage("missing")
					.Equal(0).WithMessage("mustBeZero");
			});

			// Any other object type, including a null one, needs a budget of at least 100, so 99
			// fails and 100 passes.
			When(x => x.ObjectType != CampaignObjectType.GroupCampaign, () => {
				RuleFor(o => o.Budget)
					.NotNull().WithMessage("missing")
					.GreaterThanOrEqualTo(100).WithMessage("invalid");
			});
	
			// A null accept group passes; otherwise its Id must match a non-deleted accept group.
			RuleFor(x => x.AcceptGroup)
				.MustAsync(async (x, ct) => x == null ||
				                             await campaignDbContext.AcceptGroups.NotDeleted()
					                             .AnyAsync(y => y.Id == x.Id, default))
				.WithMessage("notFound");
		});
	
		// Visible-only campaigns need just a products title from this type-specific set.
		When(o => o.Type == CampaignType.VisibleOnly, () => {
			RuleFor(x => x.ProductsTitle)
				.NotEmpty()
				.WithMessage("missing");
		});

		// Counting-only campaigns get the same rules as visible-and-counting ones, except that
		// ProductsTitle is not required for item-based types.
		When(o => o.Type == CampaignType.CountingOnly, () => {
			RuleFor(o => o.ObjectType)
				.NotNull().WithMessage("missing")
				.NotEqual(CampaignObjectType.Unknown)
				.WithMessage("invalid");
            
			When(x => x.ObjectType != CampaignObjectType.GroupCampaign, () => {
				RuleForEach(x => x.Mechanics)
					.NotNull().WithMessage("missing")
					.SetValidator(new CampaignDtoMechanicsDefinitionValidator());

				RuleFor(x => x.Mechanics)
					.Must(x => !x
						.Where(y => y?.Code != null)
						.GroupBy(y => y.Code)
						.ToImmutableDictionary(y => y.Key, y => y.Count())
						.Any(y => y.Value > 1))
                    .WithMessage("duplicate");
                
				RuleFor(x => x.Mechanics)
					.Must(x => x.Count(y => y?.IsDefault == true) == 1)
                    .WithMessage("invalid");
			});
            
			When(x => x.SwitchPeriod != null, () =>
			{
                RuleFor(x => x.SwitchPeriod)
                    .Must(x =>
                    {
                        try
                        {
                            CronExpression.Parse(x, CronFormat.IncludeSeconds);
                        }
                        catch (Exception)
                        {
                            return false;
                        }

                        return true;
                    })
                    .WithMessage("invalid");
			});
            
			RuleFor(x => x.MechanicsSwitchDefinition!)
				.Must(ContainProperMechanicsCodes)
				.WithMessage("invalid")
				.When(x => x.MechanicsSwitchDefinition != null);
            
			When(o => o.ObjectType is CampaignObjectType.ReceiptItem or CampaignObjectType.ProgressByReceiptRewardByItems, () => {
				RuleFor(x => x.FacetGroups)
					.SetValidator(new FacetGroupCollectionValidator(campaignDbContext));
			});

			RuleFor(o => o.Currency)
				.NotNull().WithMessage("missing")
				.MinimumLength(2).WithMessage("invalid")
				.MaximumLength(10).WithMessage("invalid");

			When(x => x.ObjectType == CampaignObjectType.GroupCampaign, () => {
				RuleFor(o => o.Budget)
					.NotNull().WithMessage("missing")
					.Equal(0).WithMessage("mustBeZero");
			});

			When(x => x.ObjectType != CampaignObjectType.GroupCampaign, () => {
				RuleFor(o => o.Budget)
					.NotNull().WithMessage("missing")
					.GreaterThanOrEqualTo(100).WithMessage("invalid");
			});
	
			RuleFor(x => x.AcceptGroup)
				.MustAsync(async (x, ct) => x == null ||
				                             await campaignDbContext.AcceptGroups.NotDeleted()
					                             .AnyAsync(y => y.Id == x.Id, default))
				.WithMessage("notFound");
		});

		// At most one of the KKT include and exclude lists may have entries; both filled fails,
		// and the error is reported under both names.
		RuleFor(o => o)
			.Must(o => o.ExceptForKktLists.NotEmpty() && o.OnlyForKktLists.Empty()
			           || o.ExceptForKktLists.Empty() && o.OnlyForKktLists.NotEmpty()
			           || o.ExceptForKktLists.Empty() && o.OnlyForKktLists.Empty())
			.WithName("exceptForKktLists, onlyForKktLists")
			.WithMessage("invalid");

		// Same either-or rule for the INN include and exclude lists.
		RuleFor(o => o)
			.Must(o => o.ExceptForInns.NotEmpty() && o.OnlyForInns.Empty()
			           || o.ExceptForInns.Empty() && o.OnlyForInns.NotEmpty()
			           || o.ExceptForInns.Empty() && o.OnlyForInns.Empty())
			.WithName("exceptForInns, onlyForInns")
			.WithMessage("invalid");

		// Receipt-level and progress-by-receipt campaigns may not use InstantRepeatable mechanics;
		// null entries pass because their type is null.
		When(o => o.ObjectType is CampaignObjectType.Receipt or CampaignObjectType.ProgressByReceiptRewardByItems, () => {
			RuleForEach(o => o.Mechanics)
				.Must(x => x?.Type != MechanicsType.InstantRepeatable)
                .WithMessage("invalid");
		});
            
		When(x => x.AdditionalValidators.NotEmpty(), () => {
			RuleForEach(x => x.AdditionalValidators)
				.Must(x => x is not AdditionalCampaignValidator.Unknown and var additionalValidator &&
				           Enum.IsDefined(additionalValidator))
                .WithMessage("invalid");
		});
			
		RuleFor(x => x.TaxationTypes)
			.NotNull();

		RuleForEach(x => x.AdditionalRewards)
			.SetValidator(new AdditionalRewardValidator())
			.When(v => v.AdditionalRewards != null);

		// When both retailer lists are given they must be disjoint; include {1, 2} and exclude {2,
		// 3} share 2 and fail.
		When(x => x.IncludeRetailerIds != null && x.ExcludeRetailerIds != null, () =>
		{
			RuleFor(x => new { x.IncludeRetailerIds, x.ExcludeRetailerIds })
				.Must(retailerIds => retailerIds.IncludeRetailerIds.Intersect(retailerIds.ExcludeRetailerIds).Count() == 0)
				.WithMessage("IncludeAndExcludeRetailersIntersect");
		});
				
		// Non-visible-only additional campaigns must have at least one additional campaign group.
		When(x => x.Type != CampaignType.VisibleOnly && x.ObjectType == CampaignObjectType.AdditionalCampaign, () =>
		{
			RuleFor(x => x.AdditionalCampaignGroups)
				.Must(group => group != null && group.Items.Count > 0)
				.WithMessage("Empty");
		});
				
		// Every other non-visible-only campaign, including one with a null ObjectType, must have
		// no additional campaign groups; visible-only campaigns skip both rules.
		When(x => x.Type != CampaignType.VisibleOnly && x.ObjectType != CampaignObjectType.AdditionalCampaign, () =>
		{
			RuleFor(x => x.AdditionalCampaignGroups)
				.Must(group => group == null || group.Items.Count == 0)
				.WithMessage("MustBeEmpty");
		});
	}
    
    /// <summary>
    /// Collects the DTO's mechanics codes and requires them to cover every non-blank current and
    /// previous code in the definitions; with mechanics A and B, a switch from B to A passes, while
    /// a switch from C to A fails.
    /// </summary>
    private static bool ContainProperMechanicsCodes(
        CampaignDto request,
        IReadOnlyCollection<SwitchDefinition> definitions) =>
        request.Mechanics
            .Select(y => y?.Code)
            .ToImmutableHashSet()
            .IsSupersetOf(
                definitions
                    .Select(y => y.MechanicsCode)
                    .Concat(definitions.Select(y => y.PreviousMechanicsCode))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToImmutableHashSet());
}
