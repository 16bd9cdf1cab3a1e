/*
 * A persisted campaign row, with scalar columns, PostgreSQL array columns, JSON text columns and
 * navigation collections. Rows and links are soft-deleted: DeletedAt is set instead of the row
 * being removed, and the two computed properties at the end skip links whose DeletedAt is set.
 * CampaignDbContext configures the column types and the JSON conversion of some of these members.
 */
namespace Campaign.Storage;

public class Campaign
{
    public Guid Id { get; set; }
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public CampaignType Type { get; set; }
    public CampaignObjectType ObjectType { get; set; }
    public CampaignStatus Status { get; set; }
    public string? Currency { get; set; }
    public string? ProductsTitle { get; set; }
    public string? ProductsDescription { get; set; }
    public string? Description { get; set; }
    public long Budget { get; set; }
    public long BudgetSpent { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    /// <summary>
    /// Stored as timestamp without time zone, so the kind of the value is not kept, and reads
    /// return unspecified kind.
    /// </summary>
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public string? Images { get; set; }
    public string? MarkupTags { get; set; }
    public bool IsAvailableForAll { get; set; }
    /// <summary>
    /// Arrays map to PostgreSQL array columns through Npgsql; null and an empty array are different
    /// stored values.
    /// </summary>
    public string[]? OnlyForInns { get; set; }
    public string[]? ExceptForInns { get; set; }
    public Guid[]? IncludeRetailerIds { get; set; }
    public Guid[]? ExcludeRetailerIds { get; set; }
    public string[]? IncludeRetailNames { get; set; }
    public string[]? ExcludeRetailNames { get; set; }
    public Guid[]? IncludeRetailersGroupsIds { get; set; }
    public Guid[]? ExcludeRetailersGroupsIds { get; set; }
    public AdditionalCampaignValidator[]? AdditionalValidators { get; set; }
    public CampaignTaxationType[]? TaxationTypes { get; set; }
    public string? SwitchPeriod { get; set; }
    public string? MechanicsSwitchDefinition { get; set; }
    public string? AdditionalRewards { get; set; }
    /// <summary>
    /// Written as JSON text by the converter in CampaignDbContext; a null value skips the converter
    /// and stays null in the column.
    /// </summary>
    public CampaignConstraints? Constraints { get; set; }
    public Guid? OwnerId { get; set; }
    public CampaignOwner? Owner { get; set; }
    public Guid? BrandId { get; set; }
    public Brand? Brand { get; set; }

    // Start/Finish (epoch numbers) and the int CampaignType are columns of their own beside
    // StartedAt/FinishedAt and Type.
    public long? Start { get; set; }
    public long? Finish { get; set; }
    public string? DetailedDescription { get; set; }
    public int? Priority { get; set; }
    public DateTime LastModified { get; set; }
    public int EmissionMethod { get; set; }
    public TimeSpan? RewardDelayInterval { get; set; }
    public int CampaignType { get; set; }
    public int? ParticipantsCount { get; set; }
    public bool PersonalDataConsentRequired { get; set; }
    public string? PersonalDataOfferText { get; set; }
    public Guid? DefaultFacetGroupVersionId { get; set; }

    public string[]? ExcludedCampaignCodes { get; set; }
    public long? LoyaltyPaymentLimit { get; set; }
    public long? MaxDiscountSum { get; set; }

    /// <summary>
    /// Collections start as empty lists, so an entity loaded without Include shows them empty
    /// rather than null.
    /// </summary>
    public ICollection<CampaignMechanics> CampaignMechanics { get; set; } = new List<CampaignMechanics>();
    public ICollection<PublisherCampaign> PublisherCampaigns { get; set; } = new List<PublisherCampaign>();
    public ICollection<CampaignFacetGroup> CampaignFacetGroups { get; set; } = new List<CampaignFacetGroup>();
    public ICollection<CampaignAdditionalGroup> CampaignAdditionalGroups { get; set; } = new List<CampaignAdditionalGroup>();
    public ICollection<CampaignAcceptGroup> CampaignAcceptGroups { get; set; } = new List<CampaignAcceptGroup>();
    public ICollection<CampaignCampaignTag> CampaignCampaignTags { get; set; } = new List<CampaignCampaignTag>();
    /// <summary>
    /// The KKT lists the campaign is limited to; ExceptForKktLists holds the excluded ones, and
    /// both are keyed by the CampaignId-KktListId pair.
    /// </summary>
    public ICollection<CampaignKktList> OnlyForKktLists { get; set; } = new List<CampaignKktList>();
    public ICollection<ExceptedCampaignKktList> ExceptForKktLists { get; set; } = new List<ExceptedCampaignKktList>();
    public ICollection<CampaignsHashGroup> CampaignsHashGroups { get; set; } = new List<CampaignsHashGroup>();
    /// <summary>
    /// The group this campaign owns (group campaigns).
    /// </summary>
    public CampaignGroup? CampaignGroup { get; set; }
    /// <summary>
    /// This campaign's membership in a group, as a child.
    /// </summary>
    public CampaignGroupItem? CampaignGroupItem { get; set; }

    // Read in memory only, from the columns above.
    public string? DefaultMechanic => CampaignMechanics?.FirstOrDefault(m => m.DeletedAt == null && m.IsDefault)?.Code;
    /// <summary>
    /// Picks the first link whose DeletedAt is unset. With several such links, the one chosen
    /// depends on the order the collection was loaded in; with none, or with an unloaded
    /// collection, the result is null.
    /// </summary>
    public Guid? PublisherId => PublisherCampaigns?.FirstOrDefault(p => p.DeletedAt == null)?.PublisherId;
}
