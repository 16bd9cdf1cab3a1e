/*
 * Validates a facet group. Product code and name are required, and the name may be at most 100
 * characters. The group must select something through criteria groups or class ids, and the
 * included and excluded class ids must not overlap.
 */
using Campaign.Contracts;
using Campaign.Storage;
using Core.Extensions;
using FluentValidation;

// ReSharper disable InvertIf

namespace Campaign.Management.Campaigns.Validation;

public class CampaignDtoFacetGroupValidator : AbstractValidator<CampaignDtoFacetGroup>
{
    private readonly CampaignDbContext _dbContext;

    public CampaignDtoFacetGroupValidator(CampaignDbContext dbContext)
    {
        _dbContext = dbContext;
        
        RuleFor(x => x.CampaignProductCode)
            .NotEmpty()
            .WithMessage("missing");
        
        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage("missing")
            .MaximumLength(100)
            .WithMessage("tooLong");
        
        RuleFor(x => new {x.FacetCriteria, x.IncludeClassIds, x.ExcludeClassIds})
            .Must(
                x =>
                {
                    // All() over an empty CriteriaGroups returns true, while a null FacetCriteria
                    // or CriteriaGroups yields false. Every group needs brand names or tags; for
                    // example, groups [tagged, empty] give false.
                    var criteriaGroupsNotEmpty = x.FacetCriteria?.CriteriaGroups?.All(cg =>
                        cg.BrandNames.NotEmpty()
                        || cg.ExcludeTags.NotEmpty()
                        || cg.IncludeTags.NotEmpty()) ?? false;

                    var includeClassIdsNotEmpty = x.IncludeClassIds?.NotEmpty() ?? false;
                    
                    var excludeClassIdsNotEmpty = x.ExcludeClassIds?.NotEmpty() ?? false;

                    // Any one source is enough. For example, null criteria with IncludeClassIds
                    // [x] is accepted.
                    return criteriaGroupsNotEmpty || includeClassIdsNotEmpty || excludeClassIdsNotEmpty;
                })
            .WithMessage("invalid")
            .WithName("FacetCriteriaOrClassesAreEmpty");

        // This rule runs only when both lists are non-null, because Intersect throws on a null
        // argument. For example, include [a, b] and exclude [b] fails.
        When(x => x.IncludeClassIds != null && x.ExcludeClassIds != null, () =>
        {
            RuleFor(facetGroup => new
                {
                    facetGroup.IncludeClassIds, facetGroup.ExcludeClassIds
                })
                .Must(classIds => !classIds.IncludeClassIds.Intersect(classIds.ExcludeClassIds).Any())
                .WithMessage("invalid")
                .WithName("IncludeAndExcludeClassesIntersect");
        });
    }
}
