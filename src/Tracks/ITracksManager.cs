using Campaign.Management.Tracks.Models;

namespace Campaign.Management.Tracks;

public interface ITracksManager
{
    Task<PageableReadOnlyCollection<TrackDto>> GetPage(GetPageRequest request);

    Task<TrackDto?> GetById(Guid id);

    Task<PageableReadOnlyCollection<TrackReceiptDto>?> GetReceiptsForTrack(GetReceiptsForTrackRequest request);
}
