namespace Campaign.Storage.CampaignMechanicsSwitching;

/// <summary>
/// A switch to the mechanics MechanicsCode, from PreviousMechanicsCode when given.
/// </summary>
public class SwitchDefinition
{
    public string MechanicsCode { get; set; } = null!;
    public string? PreviousMechanicsCode { get; set; }
}
