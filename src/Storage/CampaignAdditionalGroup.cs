/*
 * An extra product group of a campaign, with criteria text and flags, soft-deleted through
 * DeletedAt.
 */
namespace Campaign.Storage;

public class CampaignAdditionalGroup
{
    public Guid Id { get; set; }
    public Guid CampaignId { get; set; }
    public string? Code { get; set; }
    public string? Criteria { get; set; }
    public string? Name { get; set; }
    public string? CampaignProductName { get; set; }
    public string? UnitOfMeasure { get; set; }
    public bool IsAccepted { get; set; }
    public bool IsRewardable { get; set; }
    public string? NomenclatureGroupCode { get; set; }
    /// <summary>
    /// Offset-aware times here, unlike the DateTime stamps of the other entities.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
}
