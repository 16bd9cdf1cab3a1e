/*
 * MediatR request carrying one receipt id, answered with a Response.
 */
using MediatR;

namespace Campaign.Management.Tracks.DeleteByReceiptsId;

public record Command(Guid ReceiptId) : IRequest<Response>;
