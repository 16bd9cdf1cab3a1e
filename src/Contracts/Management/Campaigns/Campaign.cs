namespace Campaign.Management.Contracts.Campaigns;

/// <summary>
/// A campaign with its retailer group filters, as the campaign page lists it.
/// </summary>
public record Campaign(
    Guid Id,
    string Code,
    IReadOnlyCollection<Guid> IncludeRetailersGroupsIds,
    IReadOnlyCollection<Guid> ExcludeRetailersGroupsIds,
    DateTime CreatedAt,
    DateTime UpdatedAt);
