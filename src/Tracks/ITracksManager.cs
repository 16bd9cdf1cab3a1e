/*
 * Interface for a tracks manager; it declares no members.
 */
namespace Campaign.Management.Tracks;

public interface ITracksManager
{
}
