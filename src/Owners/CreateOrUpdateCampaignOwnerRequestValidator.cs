/*
 * Validates an owner name: it must be non-empty and must not match the name of any owner that is
 * not deleted.
 */
using Campaign.Storage;
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Owners;

/// <summary>
/// Валидатор для создания нового владельца.
/// </summary>
public class
    CreateCampaignOwnerRequestValidator : AbstractValidator<CreateOrUpdateCampaignOwnerRequest>
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public CreateCampaignOwnerRequestValidator(CampaignDbContext dbContext)
    {
        // Cascade Stop skips the database query once NotEmpty fails, so Trim is never called on a
        // null name. The trimmed input is compared with stored names exactly as they are stored.
        RuleFor(o => o.Name).Cascade(CascadeMode.Stop)
            .NotEmpty()
            .MustAsync(async (o, ct) =>
            {
                return !await dbContext.CampaignOwners
                    .NotDeleted()
                    .AnyAsync(c => c.Name == o.Trim(), ct);
            })
            .WithMessage("duplicate");
    }
}
