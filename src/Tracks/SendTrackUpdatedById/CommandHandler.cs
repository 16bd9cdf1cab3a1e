using Campaign.Storage;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Tracks.SendTrackUpdatedById;

public sealed class CommandHandler(IMediator mediator, CampaignDbContext campaignDbContext, ILogger<CommandHandler> logger)
    : IRequestHandler<Command, Unit>
{
    private readonly IMediator _mediator = mediator;
    private readonly CampaignDbContext _campaignDbContext = campaignDbContext;
    private readonly ILogger<CommandHandler> _logger = logger;

    public async Task<Unit> Handle(Command request, CancellationToken cancellationToken)
    {
        // No soft-delete filter: the track has usually just been deleted.
        var track = await _campaignDbContext.Tracks
            .Include(t => t.Campaign)
            .Include(t => t.CampaignMechanics)
            .Include(t => t.TrackReceipts)
            .Include(t => t.TrackReceiptItems)
            .SingleOrDefaultAsync(t => t.Id == request.Id, cancellationToken);
        if (track is null)
        {
            _logger.LogWarning("Track {TrackId} not found, no update sent.", request.Id);
            return Unit.Value;
        }

        return await _mediator.Send(new SendTrackUpdated.Command(track), cancellationToken);
    }
}
