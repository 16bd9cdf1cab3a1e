using MediatR;
using Platform.ReceiptRequests.App.Client;
using Platform.ReceiptRequestRecalculator.Contracts;
using Platform.Receipts.Primitives.Id;
using System.Collections.Generic;
using System;

namespace Campaign.Management.Tracks.DeleteAndReenqueueByReceiptsId;

/// <summary>
/// Holds the deleted track ids and the recalculation result for each receipt request.
/// </summary>
public record Response(IReadOnlyCollection<Guid> DeletedTrackIds, IReadOnlyCollection<RecalculationResponse> ReceiptRequests);
