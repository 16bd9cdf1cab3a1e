/*
 * Checks each child campaign id so that the campaign does not already sit in another live campaign
 * group, querying the database asynchronously.
 */
using System.Linq;
using Campaign.Storage;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Campaigns.Validation;

public sealed class ChildCampaignListValidator
    : AbstractValidator<Guid>
{
    public ChildCampaignListValidator(
        Guid? parentCampaignId,
        CampaignDbContext campaignDbContext
    )
    {
        RuleFor(x => x)
            .MustAsync(
                async (campaignId, ct) =>
                {
                    // Gets the group of the campaign's non-deleted group item, or null if the
                    // campaign is missing or has no such item.
                    var res = await campaignDbContext.Campaigns.Where(x => x.Id == campaignId).Where(x => x.CampaignGroupItem != null)
                        .Where(x => x.CampaignGroupItem.DeletedAt == null)
                        .Select(x => x.CampaignGroupItem.CampaignGroup).FirstOrDefaultAsync(ct);


                    // With a parent id, a deleted group or the parent's own group also passes, so
                    // children already grouped under this parent are accepted.
                    if (parentCampaignId != null)
                        return res == null || res.DeletedAt != null || res.CampaignId == parentCampaignId;

                    return res == null;
                }
            )
            .WithMessage("invalid");
    }
}
