/*
 * Holds a named campaign owner and its campaigns, a collection that starts empty.
 */
namespace Campaign.Storage;

public class CampaignOwner
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public ICollection<Campaign> Campaigns { get; set; } = new List<Campaign>();
}
