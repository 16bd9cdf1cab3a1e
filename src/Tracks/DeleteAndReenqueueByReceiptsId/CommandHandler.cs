/*
 * Deletes one receipt's tracks through the DeleteByReceiptsId handler. For each receipt those
 * tracks touched, it then fetches that receipt's latest request ids and sends them for
 * non-real-time recalculation. It returns the deleted track ids together with every recalculation
 * response it gathered.
 */
using Campaign.Management.Tracks.DeleteByReceiptsId;
using MediatR;
using Platform.ReceiptRequestRecalculator.Contracts;
using Platform.ReceiptRequestRecalculator.Contracts.RecalculationByIds;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Campaign.Management.Tracks.DeleteAndReenqueueByReceiptsId;

public sealed class CommandHandler(IMediator mediator) : IRequestHandler<Command, Response>
{
    private readonly IMediator _mediator = mediator;

    public async Task<Response> Handle(Command request, CancellationToken cancellationToken)
    {
        var deleteResult =
            await _mediator.Send(new Campaign.Management.Tracks.DeleteByReceiptsId.Command(request.ReceiptId), cancellationToken);
        // If any involved receipt is locked, or the receipt had no tracks, the handler returns two
        // empty collections and runs no recalculation.
        if (deleteResult.IsLocked || deleteResult.DeletedTracksIds.Count == 0)
        {
            return new Response([], []);
        }

        var result = new List<RecalculationResponse>();
        foreach (var receiptIdToReenqueue in deleteResult.ReceiptsIdsToReenqueue)
        {
            var requestIds = await _mediator.Send(new GetLastRequestsForReceipt.Query(receiptIdToReenqueue), cancellationToken);
            // Each receipt's responses are appended in turn, so Results holds them grouped receipt
            // by receipt.
            var recalculationResponses = await _mediator.Send(new Platform.ReceiptRequestRecalculator.Contracts.RecalculationByIds.Command(requestIds, isRealTime : false, applicationName : null));
            result.AddRange(recalculationResponses);
        }

        return new Response(deleteResult.DeletedTracksIds, result);
    }
}
