using Campaign.Management.Campaigns;
using Campaign.Management.Campaigns.Mechanics;

namespace Campaign.Management.Mapping;

/// <summary>
/// Request stages to stored stages, as CampaignManager.MechanicsDtoToMechanicsDefinition maps them.
/// </summary>
public static class CampaignStageMapping
{
    public static CampaignStage ToModel(this CampaignDtoStage stage) => new()
    {
        Goal = Math.Round(stage.Goal.GetValueOrDefault(), 2),
        Reward = stage.Reward.GetValueOrDefault()
    };
}
