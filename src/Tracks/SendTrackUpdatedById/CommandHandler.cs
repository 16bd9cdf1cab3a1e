/*
 * Loads a track by id with its campaign, mechanics and both receipt link collections, then sends
 * SendTrackUpdated for it through the mediator; an id with no track returns Unit and publishes
 * nothing.
 */
using Campaign.Storage;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Tracks.SendTrackUpdatedById;

public sealed class CommandHandler(IMediator mediator, CampaignDbContext campaignDbContext)
    : IRequestHandler<Command, Unit>
{
    public async Task<Unit> Handle(Command request, CancellationToken cancellationToken)
    {
        // No soft-delete filter: the track has usually just been deleted.
        var track = await campaignDbContext.Tracks
            .Include(t => t.Campaign)
            .Include(t => t.CampaignMechanics)
            .Include(t => t.TrackReceipts)
            .Include(t => t.TrackReceiptItems)
            .SingleOrDefaultAsync(t => t.Id == request.Id, cancellationToken);
        if (track is null)
        {
            return Unit.Value;
        }

        return await mediator.Send(new SendTrackUpdated.Command(track), cancellationToken);
    }
}
