/*
 * Turns the track passed in into a TrackUpdatedEvent, publishes it on the bus and returns Unit.
 */
using Core.RabbitMqTransport;
using MediatR;

namespace Campaign.Management.Tracks.SendTrackUpdated;

public sealed class CommandHandler(IBusPublisher<TrackUpdatedEvent> busPublisher) : IRequestHandler<Command, Unit>
{
    public async Task<Unit> Handle(Command request, CancellationToken cancellationToken)
    {
        var track = request.Track;
        // An unloaded Campaign or CampaignMechanics gives null codes and a null mechanics id;
        // receipt ids of whole receipts and of items are merged without duplicates, e.g. receipts
        // [R1] and items [R1, R2] give [R1, R2].
        await busPublisher.Publish(new TrackUpdatedEvent(
            track.Id,
            track.CampaignId,
            track.Campaign?.Code,
            track.CampaignMechanics?.Id,
            track.CampaignMechanics?.Code,
            track.PublisherId,
            track.PublisherCustomerId,
            track.IsActive,
            track.TotalCashback,
            track.UpdatedAt,
            track.DeletedAt,
            track.TrackReceipts.Select(tr => tr.ReceiptId)
                .Concat(track.TrackReceiptItems.Select(tri => tri.ReceiptId))
                .Distinct()
                .ToArray()));
        return Unit.Value;
    }
}
