/*
 * The issue part of an additional reward: the artifact to hand out.
 */
using Campaign.Storage.AdditionalRewards.Artifacts;

namespace Campaign.Storage.AdditionalRewards;

public class AdditionalRewardIssue
{
    public Artifact? Artifact { get; set; }
}
