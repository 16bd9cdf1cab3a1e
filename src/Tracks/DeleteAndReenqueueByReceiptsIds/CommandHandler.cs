/*
 * Runs the single-receipt track deletion for each listed receipt in turn. For every receipt that
 * was not locked, it recalculates the latest requests of each receipt its deleted tracks touched.
 * A locked receipt is recorded instead of stopping the batch, and the result counts the total and
 * the successes.
 */
using Campaign.Management.Tracks.DeleteByReceiptsId;
using MediatR;
using Platform.ReceiptRequestRecalculator.Contracts;
using Platform.ReceiptRequestRecalculator.Contracts.RecalculationByIds;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Campaign.Management.Tracks.DeleteAndReenqueueByReceiptsIds;

public class CommandHandler(IMediator mediator) : IRequestHandler<Command, Response>
{
    private readonly IMediator _mediator = mediator;

    public async Task<Response> Handle(Command request, CancellationToken ct)
    {
        var requestsSucceed = 0;
        var lockedReceiptsIds = new List<Guid>();
        foreach (var receiptId in request.ReceiptsIds)
        {
            var deleteResult = await _mediator.Send(new Campaign.Management.Tracks.DeleteByReceiptsId.Command(receiptId), CancellationToken.None);
            if (deleteResult.IsLocked)
            {
                lockedReceiptsIds.Add(receiptId);
            }
            else
            {
                // When nothing was deleted this list is empty, so the requested receipt itself is
                // still recalculated; a receipt with tracks uses the linked receipts instead.
                var receiptsIdsToReenqueue = deleteResult.ReceiptsIdsToReenqueue.Count > 0
                    ? deleteResult.ReceiptsIdsToReenqueue
                    : [receiptId ];
        
                foreach (var receiptIdToReenqueue in receiptsIdsToReenqueue)
                {
                    await Recalculate(receiptIdToReenqueue);
                }
                requestsSucceed++;    
            }
        }

        // Example: ids [A, B] with only A locked gives TotalCount 2, AffectedCount 1 and
        // LockedReceiptsIds [A].
        return new Response(request.ReceiptsIds.Count, requestsSucceed, lockedReceiptsIds);
    }
    
    /// <summary>
    /// Looks up the receipt's latest request ids and sends them for non-real-time recalculation,
    /// tagged with this handler's application name.
    /// </summary>
    private async Task Recalculate(Guid documentId)
    {
        var requestIds = await _mediator.Send(new Campaign.Management.Tracks.GetLastRequestsForReceipt.Query(documentId), CancellationToken.None);
        await _mediator.Send(new Platform.ReceiptRequestRecalculator.Contracts.RecalculationByIds.Command(requestIds, isRealTime : false, applicationName : "Tracks.DeleteAndReenqueueByReceiptsIds"), CancellationToken.None);
    }
}
