/*
 * Holds a group campaign's restrictions as one definition string and its member rows, each
 * CampaignGroupItem naming a child campaign; the item list starts empty.
 */
namespace Campaign.Storage;

/// <summary>
/// The group a group campaign owns.
/// </summary>
public class CampaignGroup
{
    public Guid Id { get; set; }
    public Guid CampaignId { get; set; }
    public string RestrictionsDefinition { get; set; } = null!;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public ICollection<CampaignGroupItem> CampaignGroupItems { get; set; } = new List<CampaignGroupItem>();
}
