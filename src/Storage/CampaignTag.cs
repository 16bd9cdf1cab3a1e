/*
 * Holds a named campaign tag with creation and deletion timestamps.
 */
namespace Campaign.Storage;

public class CampaignTag
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
