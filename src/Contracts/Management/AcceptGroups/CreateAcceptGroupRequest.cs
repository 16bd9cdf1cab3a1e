namespace Campaign.Management.Contracts.AcceptGroups;

/// <summary>
/// Creates or updates an accept group. On update a null Name or count keeps the stored value.
/// </summary>
public class CreateAcceptGroupRequest
{
    public string? Name { get; set; }
    public int? SimultaneousAcceptsCount { get; set; }
    public bool IsAutomaticallyAcceptable { get; set; }
    public IReadOnlyCollection<Guid>? ProhibitsGroupsWithIds { get; set; }
}
