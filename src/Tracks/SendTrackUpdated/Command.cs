using Campaign.Storage;
using MediatR;

namespace Campaign.Management.Tracks.SendTrackUpdated;

/// <summary>
/// Tells the platform that the track changed. The message is built from the entity as passed in
/// (its Campaign, CampaignMechanics and receipt links included); nothing is reloaded or saved.
/// </summary>
public sealed record Command(Track Track) : IRequest<Unit>;
