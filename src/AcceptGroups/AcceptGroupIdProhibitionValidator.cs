/*
 * Rejects group ids unless each names a non-deleted accept group.
 */
using Campaign.Storage;
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.AcceptGroups;

[UsedImplicitly]
public class AcceptGroupIdProhibitionValidator : AbstractValidator<IReadOnlyCollection<Guid>>
{
    public AcceptGroupIdProhibitionValidator(CampaignDbContext dbContext)
    {
        // Null passes; a repeated id fails, as each row counts once: two copies of one id give 1,
        // not 2.
        RuleFor(x => x)
            .MustAsync(async (x, ct) => x is null || await dbContext.AcceptGroups.NotDeleted()
                .Where(y => x.Contains(y.Id)).CountAsync(ct) == x.Count)
            .WithMessage("notFound");
    }
}
