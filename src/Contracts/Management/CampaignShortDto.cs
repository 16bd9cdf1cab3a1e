/*
 * A flat row shape for campaign lists: Start and Finish are nullable numbers, CampaignType is a
 * plain int and Status is the three-state list enum.
 */
namespace Campaign.Management.Contracts;

/// <summary>
/// One row of the campaign list.
/// </summary>
public class CampaignShortDto
{
    public Guid Id { get; set; }
    public int CampaignType { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public long? Start { get; set; }
    public long? Finish { get; set; }
    public DateTime LastModified { get; set; }
    public int? ParticipantsCount { get; set; }
    public bool PersonalDataConsentRequired { get; set; }
    /// <summary>
    /// An unset Status reads as Active, the enum's zero value.
    /// </summary>
    public CampaignDtoStatus Status { get; set; }
    public int? Priority { get; set; }
    public IReadOnlyCollection<string?> Tags { get; set; } = [];
}
