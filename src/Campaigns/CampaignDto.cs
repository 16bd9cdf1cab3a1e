/*
 * Defines the payload shapes for a whole campaign: the campaign itself, its facet and additional
 * product groups, mechanics definitions with stages, and per-mechanics limits. These are property
 * bags only, with no validation or cross-field checks. Most scalar members are nullable, so an
 * omitted field stays null rather than taking a default. Dates are serialized with
 * Newtonsoft.Json.
 */
using Campaign.Contracts;
using Campaign.Management.Campaigns.Mechanics;
using Campaign.Management.Contracts;
using Campaign.Management.Contracts.Campaigns.Mechanics;
using Campaign.Storage;
using Campaign.Storage.AdditionalRewards;
using Campaign.Storage.CampaignMechanicsSwitching;
using Core.Contracts.Http;
using Newtonsoft.Json;
using Platform.Receipts.Primitives.Documents.Json;

namespace Campaign.Management.Campaigns;

/// <summary>
/// Paired include and exclude lists (INNs, KKT lists, retailer ids, retail names, retailer groups)
/// are independent properties, and nothing here keeps the members of a pair disjoint.
/// </summary>
public class CampaignDto
{
    public Guid? Id { get; set; }
    public CampaignType? Type { get; set; }
    public CampaignObjectType? ObjectType { get; set; }
    public CampaignStatus? Status { get; set; }

    public string Code { get; set; }

    /// <summary>
    /// Serialized through the named converter instead of Newtonsoft's default DateTime handling.
    /// The same attribute is repeated on FinishedAt.
    /// </summary>
    [JsonConverter(typeof(NsJsonUnspecifiedDateTimeConverter))]
    public DateTime? StartedAt { get; set; }

    [JsonConverter(typeof(NsJsonUnspecifiedDateTimeConverter))]
    public DateTime? FinishedAt { get; set; }

    public string ProductsTitle { get; set; }
    public string ProductsDescription { get; set; }

    public string Name { get; set; }
    public string Description { get; set; }

    public string Currency { get; set; }

    public long? Budget { get; set; }

    public Dictionary<string, CampaignImage> Images { get; set; }

    public IReadOnlyDictionary<string, object> MarkupTags { get; set; }

    public IReadOnlyCollection<string> OnlyForInns { get; set; }
    public IReadOnlyCollection<string> ExceptForInns { get; set; }

    public IReadOnlyCollection<IdNameDto> OnlyForKktLists { get; set; }
    public IReadOnlyCollection<IdNameDto> ExceptForKktLists { get; set; }

    public IReadOnlyCollection<CampaignDtoMechanicsDefinition> Mechanics { get; set; }

    public IReadOnlyCollection<Guid> IncludeRetailerIds { get; set; }
    public IReadOnlyCollection<Guid> ExcludeRetailerIds { get; set; }
    public IReadOnlyCollection<string> IncludeRetailNames { get; set; }
    public IReadOnlyCollection<string> ExcludeRetailNames { get; set; }

    public IReadOnlyCollection<Guid> IncludeRetailersGroupsIds { get; set; }
    public IReadOnlyCollection<Guid> ExcludeRetailersGroupsIds { get; set; }

    /// <summary>
    /// These three collections use the pageable collection type rather than a plain read-only
    /// collection, so each carries its own paging data alongside its items.
    /// </summary>
    public PageableReadOnlyCollection<CampaignDtoFacetGroup> FacetGroups { get; set; }

    public PageableReadOnlyCollection<CampaignDtoAdditionalGroup> AdditionalCampaignGroups { get; set; }

    public PageableReadOnlyCollection<Guid> PublisherIds { get; set; }

    public bool? IsAvailableForAll { get; set; }
    public IdDto Owner { get; set; }
    public IdDto Brand { get; set; }

    public IReadOnlyCollection<AdditionalCampaignValidator> AdditionalValidators { get; set; }

    public IdNameDto AcceptGroup { get; set; }
    public IReadOnlyCollection<CampaignTaxationType> TaxationTypes { get; set; }
    public IReadOnlyCollection<string> Tags { get; set; }
    public string SwitchPeriod { get; set; }
    public IReadOnlyCollection<SwitchDefinition> MechanicsSwitchDefinition { get; set; }
    
    public IReadOnlyCollection<AdditionalReward> AdditionalRewards {get;set;}
    
    public CampaignConstraints Constraints { get; set; }
    public GroupCampaignDto GroupCampaign { get; set; }

    /// <summary>
    /// Start and Finish are long values kept separate from StartedAt and FinishedAt. Nothing in
    /// this class converts between the two pairs.
    /// </summary>
    public long? Start { get; set; }
    public long? Finish { get; set; }
    public string? DetailedDescription { get; set; }
    public int? Priority { get; set; }
    /// <summary>
    /// EmissionMethod and CampaignType are non-nullable. When they are absent from a payload, they
    /// take their enum's zero value instead of null, unlike Type above.
    /// </summary>
    public EmissionMethod EmissionMethod { get; set; }
    public TimeSpan? RewardDelayInterval { get; set; }
    public CampaignType CampaignType { get; set; }
    public CampaignDtoFacetList? FacetGroupsList { get; set; }
    public CampaignDtoAdditionalList? AdditionalGroupsList { get; set; }
    public CampaignDtoMechanicsList? MechanicsList { get; set; }
    public CampaignDtoKktLists? KktLists { get; set; }
}

/// <summary>
/// Both Id and CampaignFacetGroupId are non-nullable Guids, so an omitted one becomes Guid.Empty.
/// </summary>
public class CampaignDtoFacetGroup
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string CampaignProductCode { get; set; }
    public FacetCriteria FacetCriteria { get; set; }
    public bool IsRewardable { get; set; }
    /// <summary>
    /// Unsigned and nullable, so a count can be missing but never negative.
    /// </summary>
    public uint? FacetsCount { get; set; }

    public IReadOnlyCollection<Guid> IncludeClassIds { get; set; }
    public IReadOnlyCollection<Guid> ExcludeClassIds { get; set; }

    public string? CampaignProductName { get; set; }
    public string? UnitOfMeasure { get; set; }
    public string? NomenclatureGroupCode { get; set; }
    public Guid CampaignFacetGroupId { get; set; }
}

public class CampaignDtoAdditionalGroup
{
    public Guid Id { get; set; }
    public string CampaignProductCode { get; set; }
    public bool IsRewardable { get; set; }
    public AdditionalCampaignCriteria Criteria { get; set; }

    public string? CampaignProductName { get; set; }
    public string? UnitOfMeasure { get; set; }
    public string? Name { get; set; }
    public string? NomenclatureGroupCode { get; set; }
    public Guid CampaignAdditionalGroupId { get; set; }
}

/// <summary>
/// Stages, StagesForPurchasedProducts, StagesForRewardableProducts and ScoreStages are separate
/// lists of the same stage type. Each one can be null or filled on its own.
/// </summary>
public class CampaignDtoMechanicsDefinition
{
    public Guid? Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public bool IsDefault { get; set; }
    public MechanicsType? Type { get; set; }

    public RewardRoundingStrategy? RewardRoundingStrategy { get; set; }
    public MechanicsObject? Object { get; set; }

    public StageGoalType? StageGoalType { get; set; }
    public StageRewardType? StageRewardType { get; set; }

    public IReadOnlyCollection<CampaignDtoStage> Stages { get; set; }

    public CampaignDtoMechanicsConstraints Constraints { get; set; }

    public IReadOnlyCollection<string>? RewardableProductCodes { get; set; }
    public Guid? RewardRewardingStrategyId { get; set; }
    public Guid? AwardRewardingStrategyId { get; set; }

    public TimeSpan? RewardLifetime { get; set; }
    public CampaignMechanicsType? MechanicsType { get; set; }
    public uint? MaxCalculationsCount { get; set; }
    public string? TimeZone { get; set; }
    public string? LimitGoalReachOperand { get; set; }
    public IReadOnlyCollection<CampaignDtoStage>? StagesForPurchasedProducts { get; set; }
    public IReadOnlyCollection<CampaignDtoStage>? StagesForRewardableProducts { get; set; }
    public IReadOnlyCollection<CampaignDtoStage>? ScoreStages { get; set; }
    public CampaignMechanicsValueType? PurchaseType { get; set; }
}

/// <summary>
/// Goal is decimal, so it can be fractional. Reward is a whole-number long.
/// </summary>
public class CampaignDtoStage
{
    public decimal? Goal { get; set; }
    public long? Reward { get; set; }
}

/// <summary>
/// Every limit is boxed, so a null property and a property holding a null value are two distinct
/// states for whoever reads them. MaxTracksCount alone uses int? instead of long?.
/// </summary>
public class CampaignDtoMechanicsConstraints
{
    public BoxedValueDto<long?> MinPrice { get; set; }
    public BoxedValueDto<long?> MinAmountForProgress { get; set; }
    public BoxedValueDto<long?> MaxAmount { get; set; }
    public BoxedValueDto<long?> MaxAmountForProgress { get; set; }
    public BoxedValueDto<long?> MaxTrackReward { get; set; }
    public BoxedValueDto<long?> MaxConsiderableAmountForReceipt { get; set; }
    public BoxedValueDto<long?> MaxConsiderableProgressAmountForReceipt { get; set; }
    public BoxedValueDto<int?> MaxTracksCount { get; set; }
    public BoxedValueDto<long?> MaxConsiderableObjectsCountForReceipt { get; set; }
    public BoxedValueDto<long?> MaxConsiderableProgressObjectsCountForReceipt { get; set; }
    public BoxedValueDto<long?> MaxRewardForOneBuyerAddress { get; set; }
    public BoxedValueDto<MaxTracksCountForPeriod> MaxTracksCountForPeriod { get; set; }
}
