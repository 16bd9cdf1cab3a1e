/*
 * A flat read model of one campaign, whose nested parts come as list containers that start empty,
 * so a new instance holds no null lists. Start and Finish are non-nullable numbers here, unlike
 * the nullable Start/Finish columns of the stored campaign. The default facet group version can
 * arrive both as an object and as its id, and either may be null.
 */
using Campaign.Storage;

namespace Campaign.Management.Contracts;

/// <summary>
/// Campaign read model of the second shape: numeric Start/Finish, list containers and the default
/// facet group version.
/// </summary>
public class CampaignDtoV2
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Code { get; set; }
    public string? DetailedDescription { get; set; }
    public long Start { get; set; }
    public long Finish { get; set; }
    public DateTime LastModified { get; set; }
    public int? ParticipantsCount { get; set; }
    public int? Priority { get; set; }
    /// <summary>
    /// An enum here, while the stored campaign keeps CampaignType as an int column beside its Type.
    /// </summary>
    public CampaignType CampaignType { get; set; }
    public bool PersonalDataConsentRequired { get; set; }
    public string? PersonalDataOfferText { get; set; }
    public TimeSpan? RewardDelayInterval { get; set; }
    public EmissionMethod EmissionMethod { get; set; }
    public CampaignDtoAdditionalList AdditionalGroupsList { get; set; } = new();
    public CampaignDtoFacetList FacetGroupsList { get; set; } = new();
    public CampaignDtoMechanicsList MechanicsList { get; set; } = new();
    public IReadOnlyCollection<Guid> PublisherIds { get; set; } = [];
    public IReadOnlyCollection<string?> Tags { get; set; } = [];
    public CampaignDtoKktLists KktLists { get; set; } = new();
    public CampaignFacetGroupDto? DefaultFacetGroupVersion { get; set; }
    public Guid? DefaultFacetGroupVersionId { get; set; }
}
