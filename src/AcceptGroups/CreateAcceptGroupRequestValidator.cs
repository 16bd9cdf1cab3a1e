/*
 * Validates a request to create an accept group by passing its prohibited group ids to a validator
 * that checks them against the campaign database.
 */
using Campaign.Management.Contracts.AcceptGroups;
using Campaign.Storage;
using FluentValidation;

namespace Campaign.Management.AcceptGroups;

/// <summary>
/// Every prohibited group must exist ("notFound").
/// </summary>
public class CreateAcceptGroupRequestValidator : AbstractValidator<CreateAcceptGroupRequest>
{
    public CreateAcceptGroupRequestValidator(CampaignDbContext dbContext)
    {
        RuleFor(x => x.ProhibitsGroupsWithIds).SetValidator(new AcceptGroupIdProhibitionValidator(dbContext));
    }
}
