using MediatR;

namespace Campaign.Management.Tracks.GetLastRequestsForReceipt;

/// <summary>
/// The ids of the receipt's last requests: the newest of each requester, newest first.
/// </summary>
public sealed record Query(Guid ReceiptId) : IRequest<IReadOnlyCollection<Guid>>;
