/*
 * MediatR request, with no response, carrying retailer group ids to include and to exclude.
 */
using MediatR;

namespace Campaign.Management.Campaigns.ValidateRetailersGroups;

public sealed record Command(
    IReadOnlyCollection<Guid> IncludeRetailersGroupsIds,
    IReadOnlyCollection<Guid> ExcludeRetailersGroupsIds
) : IRequest;
