/*
 * Request to soft-delete a receipt's tracks and recalculate every linked receipt.
 */
using System;
using Campaign.Management.Tracks.DeleteByReceiptsId;
using MediatR;

namespace Campaign.Management.Tracks.DeleteAndReenqueueByReceiptsId;

public record Command(Guid ReceiptId) : IRequest<Response>;
