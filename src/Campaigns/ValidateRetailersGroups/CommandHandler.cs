/*
 * Rejects a campaign's retailer-group setup when a requested group is missing or when an include
 * group and an exclude group share a retailer. All named groups are loaded in one request, then
 * their retailer ids are compared pair by pair.
 */
using Core.Exceptions;
using MediatR;
using Platform.Retailers.Contracts.RetailersGroups.GetPage;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Campaign.Management.Campaigns.ValidateRetailersGroups;

/// <summary>
///     Validate retailers groups command handler.
/// </summary>
public sealed class CommandHandler : AsyncRequestHandler<Command>
{
	private readonly IMediator _mediator;

	/// <inheritdoc />
	public CommandHandler(IMediator mediator) => _mediator = mediator;

	/// <inheritdoc />
	protected override async Task Handle(Command request, CancellationToken cancellationToken)
	{
		// Nothing is checked unless both lists are present and non-empty.
		if (request.IncludeRetailersGroupsIds == null || request.IncludeRetailersGroupsIds?.Count == 0
			|| request.ExcludeRetailersGroupsIds == null || request.ExcludeRetailersGroupsIds?.Count == 0)
		{
			return;
		}

		var groupsIds = (request.IncludeRetailersGroupsIds ?? Array.Empty<Guid>())
			.Union(request.ExcludeRetailersGroupsIds ?? Array.Empty<Guid>())
			.Distinct().ToArray();
		// Page 0 with PageCount equal to the id count asks for every group in a single page.
		var groups = await _mediator.Send(new Query(groupsIds) { Page = 0, PageCount = (uint)groupsIds.Length },
			cancellationToken);
		// A result size other than the number of distinct ids counts as unknown ids.
		if (groupsIds.Length != groups.Items.Count)
		{
			throw new NotValidException("RetailersGroupsIds not found");
		}

		var groupsDictionary = groups.Items.ToDictionary(x => x.Id, x => x);
		foreach (var groupIncludeId in request.IncludeRetailersGroupsIds)
		{
			var group = groupsDictionary[groupIncludeId];
			var includeRetailers = group.Retailers.Select(x => x.Id).ToArray();
			foreach (var groupExcludeId in request.ExcludeRetailersGroupsIds)
			{
				var groupExclude = groupsDictionary[groupExcludeId];
				var excludeRetailers = groupExclude.Retailers.Select(x => x.Id).ToArray();
				// Include retailers {A, B} and exclude retailers {B} intersect on B, so the
				// command fails. A non-empty group listed on both sides fails the same way.
				var intersectExcludeRetailers = includeRetailers.Intersect(excludeRetailers).ToArray();
				if (intersectExcludeRetailers.Length > 0)
				{
					throw new NotValidException($"RetailersGroups Include ({group}) intersect with Exclude ({groupExclude})");
				}
			}
		}
	}
}
