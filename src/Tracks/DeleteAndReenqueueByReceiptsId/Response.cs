using System;
using System.Collections.Generic;
using Platform.ReceiptRequestRecalculator.Contracts;

namespace Campaign.Management.Tracks.DeleteAndReenqueueByReceiptsId;

/// <summary>
/// Holds the deleted track ids and the recalculation result for each receipt request.
/// Both collections are empty when the receipt was locked or had no tracks.
/// </summary>
public sealed record Response(
    IReadOnlyCollection<Guid> DeletedTracksIds,
    IReadOnlyCollection<RecalculationResponse> Results);
