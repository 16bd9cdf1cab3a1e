/*
 * MediatR request listing campaign, publisher and customer combinations whose tracks' receipts the
 * handler collects.
 */
using MediatR;

namespace Campaign.Management.Tracks.DeleteAndReenquequeByCampaignsIds;

public record Command(List<TrackDeletingData> DeletingData) : IRequest<Response>;

public class TrackDeletingData
{
    public Guid CampaignId { get; set; }
    public Guid PublisherId { get; set; }
    public string? CustomerId { get; set; }
}
