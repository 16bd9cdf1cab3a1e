namespace Campaign.Management.Campaigns.Dto;

/// <summary>
/// A partial update of one campaign; a null field leaves the stored value as it is.
/// </summary>
public class CampaignPatchInputDto
{
    public Guid Id { get; set; }

    public string[]? ExcludedCampaignCodes { get; set; }

    public CampaignMechanicsUpdateDto[]? CampaignMechanicsUpdates { get; set; }

    public CampaignMechanicsGeoFiltersUpdateDto[]? CampaignMechanicsGeoFiltersUpdates { get; set; }

    public CampaignHashGroupUpdateDto[]? CampaignHashGroupUpdates { get; set; }
}
