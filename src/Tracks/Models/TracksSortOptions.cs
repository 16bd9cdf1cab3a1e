/*
 * Sort keys for tracks; CreatedAt comes first, so it is the default.
 */
namespace Campaign.Management.Tracks.Models;

public enum TracksSortOptions
{
    CreatedAt,
    UpdatedAt
}
