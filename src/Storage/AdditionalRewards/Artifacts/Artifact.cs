/*
 * An issued artifact, which refers to its artifact pool through FromArtifactPool.
 */
namespace Campaign.Storage.AdditionalRewards.Artifacts;

public class Artifact
{
    public ArtifactPool? FromArtifactPool { get; set; }
}
