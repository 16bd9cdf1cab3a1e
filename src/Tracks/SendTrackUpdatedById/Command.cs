using MediatR;

namespace Campaign.Management.Tracks.SendTrackUpdatedById;

/// <summary>
/// Loads the track, deleted or not, and sends SendTrackUpdated for it.
/// </summary>
public sealed record Command(Guid Id) : IRequest<Unit>;
