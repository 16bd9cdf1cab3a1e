namespace Campaign.Management.Tracks.Models;

public class CampaignDto
{
    public Guid Id { get; set; }
    public string Code { get; set; }

    /// <summary>
    /// Null when the track has no mechanics.
    /// </summary>
    public CampaignMechanicsDto? Mechanics { get; set; }
}
