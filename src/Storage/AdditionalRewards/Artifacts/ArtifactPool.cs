/*
 * Refers to an artifact pool by its id alone.
 */
namespace Campaign.Storage.AdditionalRewards.Artifacts;

public class ArtifactPool
{
    public Guid Id { get; set; }
}
