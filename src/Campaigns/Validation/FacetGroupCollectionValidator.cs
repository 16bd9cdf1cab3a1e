/*
 * Validates a pageable collection of facet groups: each item goes through
 * CampaignDtoFacetGroupValidator, and the whole list must have unique product codes.
 */
using System.Linq;
using Campaign.Storage;
using Core.Contracts.Http;
using FluentValidation;

namespace Campaign.Management.Campaigns.Validation;

public class FacetGroupCollectionValidator
    : AbstractValidator<PageableReadOnlyCollection<CampaignDtoFacetGroup>>
{
    private readonly IValidator<CampaignDtoFacetGroup> _internalValidator;

    public FacetGroupCollectionValidator(
        CampaignDbContext campaignDbContext
    )
    {
        _internalValidator = new CampaignDtoFacetGroupValidator(campaignDbContext);

        RuleForEach(x => x.Items)
            .SetValidator(_internalValidator);

        // Duplicates fail: for example, codes A, A, B give 2 distinct values against a Count of 3.
        RuleFor(x => x.Items)
            .Must(x => x.Select(y => y.CampaignProductCode).Distinct().Count() == x.Count);
    }
}
