namespace Campaign.Management.Contracts.AcceptGroups;

/// <summary>
/// An accept group with the ids of the groups it may not be accepted together with.
/// </summary>
public class GetAcceptGroupsPageResponseElement
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string Name { get; set; } = null!;
    public int SimultaneousAcceptsCount { get; set; }
    public bool IsAutomaticallyAcceptable { get; set; }
    public IReadOnlyCollection<Guid> ProhibitsGroupsWithIds { get; set; } = [];
}
