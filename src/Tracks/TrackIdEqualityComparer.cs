using Campaign.Storage;

namespace Campaign.Management.Tracks;

/// <summary>
/// Tracks are equal when they have the same Id.
/// </summary>
public sealed class TrackIdEqualityComparer : IEqualityComparer<Track>
{
    public bool Equals(Track? x, Track? y) => ReferenceEquals(x, y) || (x is not null && y is not null && x.Id == y.Id);

    public int GetHashCode(Track obj) => obj.Id.GetHashCode();
}
