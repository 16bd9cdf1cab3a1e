using Campaign.Management.Contracts.AcceptGroups;
using Campaign.Storage;
using FluentValidation;

namespace Campaign.Management.AcceptGroups;

/// <summary>
/// A new group needs a name, and every prohibited group must exist ("notFound").
/// </summary>
public class CreateAcceptGroupRequestValidator : AbstractValidator<CreateAcceptGroupRequest>
{
    public CreateAcceptGroupRequestValidator(CampaignDbContext dbContext)
    {
        RuleFor(x => x.Name).NotEmpty();
        RuleFor(x => x.ProhibitsGroupsWithIds).SetValidator(new AcceptGroupIdProhibitionValidator(dbContext));
    }
}
