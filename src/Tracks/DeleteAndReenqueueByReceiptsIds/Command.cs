/*
 * Batch request naming the receipts whose tracks should be deleted and re-enqueued.
 */
using MediatR;
using System;
using System.Collections.Generic;

namespace Campaign.Management.Tracks.DeleteAndReenqueueByReceiptsIds;

public record Command(List<Guid> ReceiptsIds) : IRequest<Response>;
