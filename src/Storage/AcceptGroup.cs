/*
 * A persisted accept group, soft-deleted through DeletedAt, linked both to campaigns and to
 * prohibitions against other groups. A prohibition joins two groups, so one group's prohibitions
 * are split over two collections, by the side the group holds.
 */
namespace Campaign.Storage;

public class AcceptGroup
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public int SimultaneousAcceptsCount { get; set; }
    public bool IsAutomaticallyAcceptable { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    /// <summary>
    /// Prohibitions where this group is FirstGroupId.
    /// </summary>
    public ICollection<AcceptGroupProhibition> FirstAcceptGroupProhibitions { get; set; } = new List<AcceptGroupProhibition>();
    /// <summary>
    /// Prohibitions where this group is SecondGroupId.
    /// </summary>
    public ICollection<AcceptGroupProhibition> SecondAcceptGroupProhibitions { get; set; } = new List<AcceptGroupProhibition>();
    public ICollection<CampaignAcceptGroup> CampaignAcceptGroups { get; set; } = new List<CampaignAcceptGroup>();
}
