/*
 * Validates the publisher ids attached to a campaign: they are required unless the object type is
 * Defect or GroupCampaign, and each listed id must match exactly one non-deleted publisher.
 */
using System.Linq;
using Campaign.Storage;
using Platform.Publishers.Storage;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Campaigns.Validation;

public class PublishersCollectionValidator : AbstractValidator<PublishersCollectionValidator.PublishersValidationModel>
{
    public PublishersCollectionValidator(
        PublisherDbContext publisherDbContext
    )
    {

        // Defect and group campaigns may carry no publishers.
        When(x => x.ObjectType != CampaignObjectType.Defect && x.ObjectType != CampaignObjectType.GroupCampaign, () =>
        {

            RuleFor(x => x.PublisherIds)
                .NotNull()
                .NotEmpty()
                .WithMessage("missing");
        });


        // Not inside the When block, so ids listed on Defect or group campaigns are checked as
        // well.
        RuleForEach(x => x.PublisherIds)
            .MustAsync(
                async (x, ct) =>
                {
                    var res = await publisherDbContext.Publishers.Where(y => y.DeletedAt == null && y.Id == x).CountAsync(ct);

                    return res == 1;
                }
            )
            .WithMessage("invalid");

    }

    /// <summary>
    /// Pairs the campaign object type, which decides whether ids are required, with the ids to
    /// check.
    /// </summary>
    public record PublishersValidationModel(CampaignObjectType ObjectType, IReadOnlyCollection<Guid> PublisherIds);
}
