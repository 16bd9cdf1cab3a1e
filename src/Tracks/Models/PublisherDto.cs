/*
 * Publisher reference within TrackDto, carrying only its Id.
 */
namespace Campaign.Management.Tracks.Models;

public class PublisherDto
{
    public Guid Id { get; set; }
}
