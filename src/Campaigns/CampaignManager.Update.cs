/*
 * Applies a partial update to one campaign and its child collections, then returns the campaign
 * freshly loaded. After checking the referenced retailer groups, it loads the campaign with its
 * facet groups, opens an audit scope and edits tracked entities in place. Removed children are
 * usually soft-deleted, and missing request fields usually keep the stored value. Facet group,
 * group-campaign, additional-group, mechanics and only-for KKT-list changes apply only to
 * non-Partner campaigns. The mapped result is validated before SaveChangesAsync, then the audit
 * scope is saved, and facet group change events are published only after both have run.
 */
using Campaign.Contracts;
using Campaign.Management.Campaigns.Mechanics;
using Campaign.Management.Campaigns.Validation;
using Campaign.Management.Mapping;
using Campaign.Storage;

using Core.Contracts.Http;
using Core.Extensions;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore.Http;
using Core.Exceptions;

using FluentValidation;

using MediatR;

using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json;
using Core.RabbitMqTransport;
using Campaign.Management.Contracts;
using System.Collections.Immutable;
using Campaign.Management.Campaigns.ValidateRetailersGroups;

namespace Campaign.Management.Campaigns;

public partial class CampaignManager : ICampaignManager
{
	public async Task<CampaignOutputDto?> Update(Guid campaignId, CampaignDto request)
	{
		// Two clocks are used: DateTime stamps publishers, facet groups, mechanics, tags and the
		// campaign itself, while DateTimeOffset stamps group items and additional groups. Each
		// batch of stamps shares one instant.
		var utcNow = DateTime.UtcNow;
		var utcNowOffset = DateTimeOffset.UtcNow;
		// Collects before/after snapshots of facet groups touched by this update. A null To means
		// the group was soft-deleted. The list is published only after the changes and the audit
		// scope are saved.
		var facetGroupChanges = new List<(FacetGroupVersion From, FacetGroupVersion? To)>();

		// Валидация внешних зависимостей
		await _mediator.Send(new ValidateRetailersGroups.Command(request.IncludeRetailersGroupsIds, request.ExcludeRetailersGroupsIds));

		// Facet groups and their facets are loaded explicitly because the facet group loop reads
		// and soft-deletes them through these navigations.
		var campaign = await GetQueryableForCampaign()
			.Include(x => x.CampaignFacetGroups).ThenInclude(x => x.FacetGroup).ThenInclude(x => x.FacetGroupFacets)
			.SingleOrDefaultAsync(x => x.Id == campaignId);

		// An unknown id yields null rather than an exception, after the retailer group check has
		// already run.
		if (campaign == null)
		{
			return null;
		}

		// The scope is created before any mutation so it is bound to the campaign as loaded, and
		// it is saved after the database commit.
		using var scope = _campaignAudit.GetScope(campaign);

		// A null list leaves publishers untouched. A list, even an empty one, soft-deletes every
		// link whose publisher is not in it.
		if (request.PublisherIds is not null)
		{
			campaign.PublisherCampaigns.Where(x => !request.PublisherIds.Items.Contains(x.PublisherId))
				.ForAll(x => x.DeletedAt = utcNow);

			// Compared only against links still active after the marking above, so a publisher
			// whose link was soft-deleted gets a new row rather than a restored one. Except also
			// collapses duplicate ids in the request.
			var toAdd = request.PublisherIds.Items
				.Except(campaign.PublisherCampaigns.Where(x => x.DeletedAt is null).Select(x => x.PublisherId))
				.Select(pId => new PublisherCampaign { CampaignId = campaignId, PublisherId = pId, CreatedAt = utcNow, UpdatedAt = utcNow });

			_dbContext.PublisherCampaigns.AddRange(toAdd);
		}

		// Partner campaigns skip everything up to the except-for KKT lists, so their facet groups,
		// group items, additional groups, mechanics and only-for lists are never changed here.
		if (campaign.Type != CampaignType.Partner)
		{
			if (request.FacetGroups is not null
				&& campaign.ObjectType is CampaignObjectType.BrandShop or CampaignObjectType.Metro)
			{
				// Every requested group is validated before anything is changed, so one invalid
				// group throws with no facet group edits made.
				foreach (var facetGroup in request.FacetGroups.Items)
				{
					await _facetGroupValidator.ValidateAndThrowAsync(facetGroup);
				}

				var codes = request.FacetGroups.Items.Select(x => x.CampaignProductCode).ToImmutableList();
				var seenCodes = new List<string>();
				// For example, with active A and B, deleted C, and a request for A, C and D: B is
				// soft-deleted, A is updated, C is skipped, and C and D are added as new rows by
				// the code after the loop.
				foreach (var existingCampaignFacetGroup in campaign.CampaignFacetGroups)
				{
					// Snapshot taken before any edit, so it serves as the From side of a deletion
					// or an update.
					var fromVersion = CreateFacetGroupVersion(existingCampaignFacetGroup);

					if (!codes.Contains(existingCampaignFacetGroup.Code)
					    && existingCampaignFacetGroup.DeletedAt is null)
					{
						// Deletion cascades by hand through the link, the facet group and every
						// facet, all stamped with the same instant.
						existingCampaignFacetGroup.DeletedAt = utcNow;
						existingCampaignFacetGroup.FacetGroup.DeletedAt = utcNow;
						existingCampaignFacetGroup.FacetGroup.UpdatedAt = utcNow;
						existingCampaignFacetGroup.FacetGroup.FacetGroupFacets.ForAll(f => f.DeletedAt = utcNow);

						facetGroupChanges.Add((fromVersion, null));
						seenCodes.Add(existingCampaignFacetGroup.Code);
						continue;
					}

					// Codes already soft-deleted at either level are left alone and not added to
					// seenCodes. A requested code in that state is therefore created again as a
					// new group.
					if (!codes.Contains(existingCampaignFacetGroup.Code)
					    || existingCampaignFacetGroup.DeletedAt is not null
					    || existingCampaignFacetGroup.FacetGroup.DeletedAt is not null)
					{
						continue;
					}

					existingCampaignFacetGroup.UpdatedAt = utcNow;
					existingCampaignFacetGroup.FacetGroup.UpdatedAt = utcNow;

					// Single throws if the request repeats a code that matches an active group.
					var dto = request.FacetGroups.Items.Single(x => x.CampaignProductCode == existingCampaignFacetGroup.Code);

					// Name and Description fall back to the stored values when omitted. Criteria
					// and class id lists are replaced outright, so omitting them clears them.
					existingCampaignFacetGroup.FacetGroup.Name = dto.Name ?? existingCampaignFacetGroup.FacetGroup.Name;
					existingCampaignFacetGroup.FacetGroup.Description = dto.Description ?? existingCampaignFacetGroup.FacetGroup.Description;
					existingCampaignFacetGroup.FacetCriteria = dto.FacetCriteria is not null ? _facetGroupCriteriaConverter.Serialize(dto.FacetCriteria) : null;
					existingCampaignFacetGroup.IncludeClassIds = dto.IncludeClassIds?.ToArray();
					existingCampaignFacetGroup.ExcludeClassIds = dto.ExcludeClassIds?.ToArray();

					facetGroupChanges.Add((fromVersion, CreateFacetGroupVersion(existingCampaignFacetGroup)));
					seenCodes.Add(existingCampaignFacetGroup.Code);
				}

				// добавляем новые группы что не были добавлены
				request.FacetGroups.Items
					.Where(x => !seenCodes.Contains(x.CampaignProductCode))
					.ForAll(AddFacetGroup);
				// Clearing here does not affect the additions above, because ForAll has already
				// run.
				seenCodes.Clear();
			}

			if (request.GroupCampaign is not null && campaign.ObjectType == CampaignObjectType.GroupCampaign)
			{
				// The validator gets the campaign id and the database context, so its checks can
				// query other campaigns. It throws before any group data is changed.
				await new CampaignGroupValidator(campaignId, _dbContext).ValidateAndThrowAsync(request);

				campaign.CampaignGroup.RestrictionsDefinition = _groupCampaignRestrictionsConverter.Serialize(request.GroupCampaign.Restrictions);
				campaign.CampaignGroup.UpdatedAt = utcNowOffset;

				// newChildCampaignIdsList ends up holding requested ids not already handled by the
				// loop. existingIds covers every item, including deleted ones, so the final filter
				// only creates rows for campaigns never linked before.
				var newChildCampaignIds = request.GroupCampaign.ChildrenCampaignIds;
				var newChildCampaignIdsList = request.GroupCampaign.ChildrenCampaignIds.ToList();

				var existingIds = campaign.CampaignGroup.CampaignGroupItems.Select(x => x.CampaignId).ToArray();

				foreach (var existingChildCampaign in campaign.CampaignGroup.CampaignGroupItems)
				{
					// For example, with X active, Y deleted, and a request for Y and Z: X is
					// soft-deleted, Y is restored with DeletedAt cleared, and only Z gets a new
					// item.
					if (!newChildCampaignIds.Contains(existingChildCampaign.CampaignId)
					    && existingChildCampaign.DeletedAt is null)
					{
						existingChildCampaign.UpdatedAt = utcNowOffset;
						existingChildCampaign.DeletedAt = utcNowOffset;
						newChildCampaignIdsList.Remove(existingChildCampaign.CampaignId);
						continue;
					}

					// An active item that is still requested needs no change. A deleted item that
					// is not requested stays deleted.
					if (existingChildCampaign.DeletedAt is null || !newChildCampaignIds.Any(x => x == existingChildCampaign.CampaignId))
					{
						continue;
					}

					existingChildCampaign.UpdatedAt = utcNowOffset;
					existingChildCampaign.DeletedAt = null;
					newChildCampaignIdsList.Remove(existingChildCampaign.CampaignId);
				}

				var toAdd = new List<CampaignGroupItem>();
				foreach (var newChildCampaignId in newChildCampaignIdsList.Where(x => !existingIds.Contains(x)))
				{
					toAdd.Add(new CampaignGroupItem
					{
						CampaignGroupId = campaign.CampaignGroup.Id,
						CampaignId = newChildCampaignId,
						CreatedAt = utcNowOffset,
						UpdatedAt = utcNowOffset,
						DeletedAt = null,
					});
				}

				await _dbContext.CampaignGroupItems.AddRangeAsync(toAdd);
			}

			if (request.AdditionalCampaignGroups is not null && campaign.ObjectType == CampaignObjectType.AdditionalCampaign)
			{
				// Additional groups are matched by their Id, not by code. Any requested Id that
				// matches no active group, including one that matches a soft-deleted group,
				// produces a new row with a fresh Guid.
				var requestIds = request.AdditionalCampaignGroups.Items.Select(x => x.Id).ToImmutableList();
				var seenIds = new List<Guid>();
				foreach (var existingGroup in campaign.CampaignAdditionalGroups)
				{
					if (!requestIds.Contains(existingGroup.Id) && existingGroup.DeletedAt is null)
					{
						existingGroup.UpdatedAt = utcNowOffset;
						existingGroup.DeletedAt = utcNowOffset;
						seenIds.Add(existingGroup.Id);
						continue;
					}

					if (!requestIds.Contains(existingGroup.Id) || existingGroup.DeletedAt is not null)
					{
						continue;
					}

					// Single throws if the request repeats an Id that matches an active group.
					var dto = request.AdditionalCampaignGroups.Items.Single(x => x.Id == existingGroup.Id);

					existingGroup.Code = dto.CampaignProductCode;
					existingGroup.UpdatedAt = utcNowOffset;
					existingGroup.Criteria = dto.Criteria is null ? null : _additionalCampaignCriteriaConverter.Serialize(dto.Criteria);

					seenIds.Add(existingGroup.Id);
				}

				foreach (var dto in request.AdditionalCampaignGroups.Items.Where(x => !seenIds.Contains(x.Id)))
				{
					var additionalGroup = new CampaignAdditionalGroup
					{
						Id = Guid.NewGuid(),
						CampaignId = campaign.Id,
						Code = dto.CampaignProductCode,
						Criteria = dto.Criteria is null ? null : _additionalCampaignCriteriaConverter.Serialize(dto.Criteria),
						CreatedAt = utcNowOffset,
						UpdatedAt = utcNowOffset,
						DeletedAt = null,
					};
					await _dbContext.CampaignAdditionalGroups.AddAsync(additionalGroup);
				}
			}

			if (request.Mechanics is not null)
			{
				// Rewardable codes come from the request's facet groups if present, regardless of
				// object type, and otherwise from its additional groups. As a last resort they are
				// read from the campaign's first Stage mechanics.
				ImmutableArray<string> rewardableFacetGroupCodes;
				if (request.FacetGroups is not null)
				{
					rewardableFacetGroupCodes = [.. request.FacetGroups.Items.Where(x => x.IsRewardable is true).Select(x => x.CampaignProductCode)];
				}
				else if (request.AdditionalCampaignGroups is not null)
				{
					rewardableFacetGroupCodes = [.. request.AdditionalCampaignGroups.Items.Where(x => x.IsRewardable is true).Select(x => x.CampaignProductCode)];
				}
				else
				{
					// When there is no Stage mechanics or its definition is null, the JSON literal
					// null is passed instead, and a null result falls back to an empty definition.
					var oldMechanics = _mechanicsDefinitionConverter.Deserialize(campaign.CampaignMechanics?.Where(x => x.Type == MechanicsType.Stage).FirstOrDefault()?.Definition ?? "null")
						?? new Campaign.Management.Campaigns.Mechanics.MechanicsDefinition { RewardableCampaignProductCodes = ImmutableArray<string>.Empty };
					rewardableFacetGroupCodes = oldMechanics.RewardableCampaignProductCodes?.ToImmutableArray() ?? [];
				}

				// A request entry with an Id updates an existing mechanics row. An entry with no
				// Id or Guid.Empty creates a new one below.
				foreach (var mechanicsId in request.Mechanics.Where(x => x.Id.GetValueOrDefault() != Guid.Empty).Select(x => x.Id))
				{
					// An Id that names no mechanics of this campaign rejects the whole request. A
					// repeated Id in the request makes the Single below throw.
					var cm = campaign.CampaignMechanics
						.SingleOrDefault(x => x.Id == mechanicsId)
						?? throw new NotValidException("Campaign mechanics to update not found");
					var dto = request.Mechanics.Single(x => x.Id == mechanicsId);

					// Only definition version 1 can be deserialized and merged here. Any other
					// version aborts the update.
					if (cm.DefinitionVersion is not 1)
					{
						throw new NotSupportedException("Campaign mechanics definition version is unknown.");
					}

					var mechanicsDefinition = _mechanicsDefinitionConverter.Deserialize(cm.Definition);

					// Enum-like settings and Code/Name are merged: omitted or empty values keep
					// the stored ones. Stages, when given, replace the whole list.
					mechanicsDefinition.Type = dto.Type ?? mechanicsDefinition.Type;
					mechanicsDefinition.RewardRoundingStrategy = dto.RewardRoundingStrategy ?? mechanicsDefinition.RewardRoundingStrategy;
					mechanicsDefinition.StageGoalType = dto.StageGoalType ?? mechanicsDefinition.StageGoalType;
					mechanicsDefinition.StageRewardType = dto.StageRewardType ?? mechanicsDefinition.StageRewardType;

					if (!string.IsNullOrEmpty(dto.Code))
					{
						cm.Code = dto.Code;
					}

					if (!string.IsNullOrEmpty(dto.Name))
					{
						cm.Name = dto.Name;
					}

					if (dto.Stages is not null)
					{
						mechanicsDefinition.Stages = dto.Stages.Select(x => x.ToModel()).ToImmutableList();
					}

					if (dto.Constraints is not null)
					{
						// Omitted limits keep their stored values, and an absent stored
						// constraints object is created first. For example, a stored MaxAmount of
						// 500 with a request giving only MinPrice of 10 ends as MinPrice 10 and
						// MaxAmount 500.
						mechanicsDefinition.Constraints ??= new MechanicsDefinitionConstraints();
						// Обновляем только переданные поля, остальные оставляем из существующих ограничений

						if (dto.Constraints.MinPrice != null)
							mechanicsDefinition.Constraints.MinPrice = dto.Constraints.MinPrice.Value;
						if (dto.Constraints.MinAmountForProgress != null)
							mechanicsDefinition.Constraints.MinAmountForProgress = dto.Constraints.MinAmountForProgress.Value;
						if (dto.Constraints.MaxAmount != null)
							mechanicsDefinition.Constraints.MaxAmount = dto.Constraints.MaxAmount.Value;
						if (dto.Constraints.MaxAmountForProgress != null)
							mechanicsDefinition.Constraints.MaxAmountForProgress = dto.Constraints.MaxAmountForProgress.Value;
						if (dto.Constraints.MaxTrackReward != null)
							mechanicsDefinition.Constraints.MaxTrackReward = dto.Constraints.MaxTrackReward.Value;
						if (dto.Constraints.MaxTracksCount != null)
							mechanicsDefinition.Constraints.MaxTracksCount = dto.Constraints.MaxTracksCount.Value;
						if (dto.Constraints.MaxConsiderableAmountForReceipt != null)
							mechanicsDefinition.Constraints.MaxConsiderableAmountForReceipt = dto.Constraints.MaxConsiderableAmountForReceipt.Value;
						if (dto.Constraints.MaxConsiderableProgressAmountForReceipt != null)
							mechanicsDefinition.Constraints.MaxConsiderableProgressAmountForReceipt = dto.Constraints.MaxConsiderableProgressAmountForReceipt.Value;
						if (dto.Constraints.MaxConsiderableObjectsCountForReceipt != null)
							mechanicsDefinition.Constraints.MaxConsiderableObjectsCountForReceipt = dto.Constraints.MaxConsiderableObjectsCountForReceipt.Value;
						if (dto.Constraints.MaxConsiderableProgressObjectsCountForReceipt != null)
							mechanicsDefinition.Constraints.MaxConsiderableProgressObjectsCountForReceipt = dto.Constraints.MaxConsiderableProgressObjectsCountForReceipt.Value;
						if (dto.Constraints.MaxRewardForOneBuyerAddress != null)
							mechanicsDefinition.Constraints.MaxRewardForOneBuyerAddress = dto.Constraints.MaxRewardForOneBuyerAddress.Value;
						if (dto.Constraints.MaxTracksCountForPeriod != null)
							mechanicsDefinition.Constraints.MaxTracksCountForPeriod = dto.Constraints.MaxTracksCountForPeriod.Value;
					}

					// Codes are overwritten only when the request itself carried facet or
					// additional groups. Codes derived from the stored Stage mechanics are not
					// written back to existing mechanics.
					if (request.FacetGroups?.Items is not null || request.AdditionalCampaignGroups?.Items is not null)
					{
						mechanicsDefinition.RewardableCampaignProductCodes = rewardableFacetGroupCodes.ToImmutableArray();
					}

					cm.Definition = _mechanicsDefinitionConverter.Serialize(mechanicsDefinition);
					cm.UpdatedAt = utcNow;
				}

				// Entries with no Id or an empty Guid become new rows, using the same rewardable
				// codes computed above.
				var additionalMechanics = request.Mechanics.Where(x => x.Id.GetValueOrDefault() == Guid.Empty).Select(dto =>
				{
					var mechanics = MechanicsDtoToCampaignMechanics(dto, rewardableFacetGroupCodes);
					mechanics.CampaignId = campaign.Id;
					return mechanics;
				}).ToImmutableArray();
				await _dbContext.CampaignMechanics.AddRangeAsync(additionalMechanics);
			}

			// A null list clears the collection entirely, unlike the per-item soft delete used
			// when a list is given.
			if (request.OnlyForKktLists is null)
			{
				campaign.OnlyForKktLists.Clear();
			}
			else
			{
				foreach (var existingInclusion in campaign.OnlyForKktLists.Where(x => x.DeletedAt == null))
				{
					// Null entries in the request yield null ids here, which match no link.
					if(!request.OnlyForKktLists.Select(x => x?.Id).Contains(existingInclusion.KktListId))
					{
						existingInclusion.DeletedAt = DateTime.UtcNow;
					}
				}
				foreach(var requestOnlyForKktList in request.OnlyForKktLists)
				{
					if(requestOnlyForKktList == null)
						continue;

					if(requestOnlyForKktList.Id == Guid.Empty)
						continue;

					// Any existing link, active or soft-deleted, is reused and restored.
					// SingleOrDefault throws if the campaign holds two links to the same KKT list.
					var existingInclusion = campaign.OnlyForKktLists.SingleOrDefault(x => x.KktListId == requestOnlyForKktList.Id);
					if(existingInclusion != null)
					{
						existingInclusion.DeletedAt = null;
					} 
					else
					{
						var campaignKktList = new CampaignKktList
						{
							CreatedAt = DateTime.UtcNow,
							KktListId = requestOnlyForKktList.Id
						};

						campaign.OnlyForKktLists.Add(campaignKktList);
					}
				}
			}
		}

		// Applied to every campaign type, including Partner, with the same rules as the only-for
		// lists: null clears, a list soft-deletes, restores or adds.
		if(request.ExceptForKktLists == null)
		{
			campaign.ExceptForKktLists.Clear();
		}
		else
		{
			foreach (var existingExclusion in campaign.ExceptForKktLists.Where(x => x.DeletedAt == null))
			{
				if (!request.ExceptForKktLists.Select(x => x?.Id).Contains(existingExclusion.KktListId))
				{
					existingExclusion.DeletedAt = DateTime.UtcNow;
				}
			}
			foreach (var requestExceptForKktList in request.ExceptForKktLists)
			{
				if (requestExceptForKktList == null)
					continue;

				if (requestExceptForKktList.Id == Guid.Empty)
					continue;

				var existingExclusion = campaign.ExceptForKktLists.SingleOrDefault(x => x.KktListId == requestExceptForKktList.Id);
				if (existingExclusion != null)
				{
					existingExclusion.DeletedAt = null;
				}
				else
				{
					var campaignKktList = new ExceptedCampaignKktList
					{
						CreatedAt = DateTime.UtcNow,
						KktListId = requestExceptForKktList.Id
					};

					campaign.ExceptForKktLists.Add(campaignKktList);
				}
			}
		}

		// Only a request carrying an accept group id changes anything; otherwise the current link
		// stays. SingleOrDefault throws if the campaign has more than one link.
		if (request.AcceptGroup?.Id is not null)
		{
			var group = campaign.CampaignAcceptGroups
				?.SingleOrDefault();
			bool isChanged = false;
			if (group is not null)
			{
				// A different group replaces the link with a new row, while the same group leaves
				// it untouched.
				if (group.AcceptGroupId != request.AcceptGroup.Id)
				{
					_dbContext.CampaignAcceptGroups.Remove(group);
					isChanged = true;
				}
			}
			else
			{
				isChanged = true;
			}

			if (isChanged)
			{
				var campaignAccepted = new CampaignAcceptGroup()
				{
					Id = Guid.NewGuid(),
					CreatedAt = utcNow,
					AcceptGroupId = request.AcceptGroup.Id,
					CampaignId = campaign.Id
				};
				_dbContext.CampaignAcceptGroups.Add(campaignAccepted);
			}
		}

		if (request.Tags is not null)
		{
			// Requested names are lowercased. Links whose tag name is not in that list are removed
			// both from the navigation and from the context.
			var editedTagsNames = request.Tags.Select(x => x.ToLower()).ToList();
			var deletedEntities = campaign.CampaignCampaignTags.Where(x => !editedTagsNames.Contains(x.Tag.Name)).ToArray();

			foreach (var deletedEntity in deletedEntities)
			{
				campaign.CampaignCampaignTags.Remove(deletedEntity);
			}

			_dbContext.CampaignCampaignTags.RemoveRange(deletedEntities);

			// After this, editedTagsNames holds only the names not yet linked. For example, a
			// request of Sale and New with an existing link to sale leaves only new.
			foreach (var remainEntity in campaign.CampaignCampaignTags)
			{
				editedTagsNames.Remove(remainEntity.Tag.Name);
			}

			// Remaining names that already exist as tags are linked to them, and only names with
			// no tag row get new tags.
			var existingCampaignTags = await _dbContext.CampaignTags
				.Where(x => editedTagsNames.Contains(x.Name))
				.ToListAsync();

			if (existingCampaignTags.Empty())
			{
				var campaignTags = CreateCampaignTags(editedTagsNames);
				_dbContext.CampaignTags.AddRange(campaignTags);
				var campaignCampaignTags = CreateCampaignCampaignTags(campaignTags, campaignId);
				_dbContext.CampaignCampaignTags.AddRange(campaignCampaignTags);
			}
			else
			{
				var campaignCampaignTags = CreateCampaignCampaignTags(existingCampaignTags, campaignId);
				foreach (var cct in campaignCampaignTags)
				{
					// Relies on the created links carrying their Tag, so names that matched an
					// existing tag are removed and not created a second time.
					editedTagsNames.Remove(cct.Tag.Name);
				}
				_dbContext.CampaignCampaignTags.AddRange(campaignCampaignTags);

				if (editedTagsNames.Any())
				{
					var campaignTags = CreateCampaignTags(editedTagsNames);
					_dbContext.CampaignTags.AddRange(campaignTags);
					var newCampaignCampaignTags = CreateCampaignCampaignTags(campaignTags, campaignId);
					_dbContext.CampaignCampaignTags.AddRange(newCampaignCampaignTags);
				}
			}
		}

		// Scalar fields keep their stored value when omitted. Start and finish are cut to
		// midnight, so a time of day in the request is dropped.
		campaign.Status = request.Status ?? campaign.Status;
		campaign.StartedAt = (request.StartedAt ?? campaign.StartedAt).Date;
		campaign.FinishedAt = (request.FinishedAt ?? campaign.FinishedAt).Date;
		campaign.ProductsTitle = request.ProductsTitle ?? campaign.ProductsTitle;
		campaign.ProductsDescription = request.ProductsDescription ?? campaign.ProductsDescription;
		campaign.Name = request.Name ?? campaign.Name;
		campaign.Description = request.Description ?? campaign.Description;
		campaign.Budget = request.Budget ?? campaign.Budget;
		// Unlike most fields here, these are cleared when omitted: images, INN lists, brand and
		// owner.
		campaign.Images = request.Images is not null ? _imagesDictionaryConverter.Serialize(request.Images) : null;
		campaign.IsAvailableForAll = request.IsAvailableForAll ?? campaign.IsAvailableForAll;
		campaign.MarkupTags = request.MarkupTags is not null
			? _dictionaryConverter.Serialize(request.MarkupTags.ToDictionary(x => x.Key, x => x.Value))
			: campaign.MarkupTags;
		campaign.OnlyForInns = request.OnlyForInns?.ToArray();
		campaign.ExceptForInns = request.ExceptForInns?.ToArray();
		campaign.BrandId = request.Brand?.Id;
		campaign.OwnerId = request.Owner?.Id;
		campaign.AdditionalValidators = request.AdditionalValidators?.ToArray() ?? campaign.AdditionalValidators;
		campaign.TaxationTypes = request.TaxationTypes?.ToArray() ?? campaign.TaxationTypes;
		campaign.SwitchPeriod = request.SwitchPeriod ?? campaign.SwitchPeriod;
		campaign.MechanicsSwitchDefinition = request.MechanicsSwitchDefinition is not null
			? JsonConvert.SerializeObject(request.MechanicsSwitchDefinition)
			: campaign.MechanicsSwitchDefinition;

		campaign.AdditionalRewards = request.AdditionalRewards is not null
			? JsonConvert.SerializeObject(request.AdditionalRewards)
			: campaign.AdditionalRewards;
		campaign.Constraints = request.Constraints ?? campaign.Constraints;
		// Retailer filters become empty arrays when omitted. Retail names are lowercased the same
		// way as tags.
		campaign.IncludeRetailerIds = request.IncludeRetailerIds?.ToArray() ?? [];
		campaign.ExcludeRetailerIds = request.ExcludeRetailerIds?.ToArray() ?? [];
		campaign.IncludeRetailNames = request.IncludeRetailNames?.Select(x => x.ToLower()).ToArray() ?? [];
		campaign.ExcludeRetailNames = request.ExcludeRetailNames?.Select(x => x.ToLower()).ToArray() ?? [];
		campaign.IncludeRetailersGroupsIds = request.IncludeRetailersGroupsIds?.ToArray() ?? [];
		campaign.ExcludeRetailersGroupsIds = request.ExcludeRetailersGroupsIds?.ToArray() ?? [];

		campaign.UpdatedAt = utcNow;

		// The output is built from the tracked entity and validated before the commit, so an
		// invalid result throws without this call saving anything.
		var output = CampaignStorageEntityToDto(campaign);

		await _outputDtoValidator.ValidateAndThrowAsync(output);

		await _dbContext.SaveChangesAsync();

		// Audit is saved only after the database commit succeeds.
		await scope.SaveAsync();

		// Events are sent one by one after both saves, in the order the facet groups were visited.
		foreach (var (from, to) in facetGroupChanges)
		{
			await PublishFacetGroupChanged(from, to);
		}

		// The campaign is reloaded through Get instead of returning the mapped output, so the
		// response reflects what was saved.
		return await Get(campaign.Id);

		// Adds a new link and a new facet group with no facets and a null Hash. It captures
		// campaign and utcNow, so its rows share this update's timestamp.
		void AddFacetGroup(CampaignDtoFacetGroup f)
		{
			_dbContext.CampaignFacetGroups.Add(new CampaignFacetGroup
			{
				Id = Guid.NewGuid(),
				Code = f.CampaignProductCode,
				CampaignId = campaign.Id,
				CreatedAt = utcNow,
				UpdatedAt = utcNow,
				FacetCriteria = f.FacetCriteria is null ? null : _facetGroupCriteriaConverter.Serialize(f.FacetCriteria),
				IncludeClassIds = f.IncludeClassIds?.ToArray(),
				ExcludeClassIds = f.ExcludeClassIds?.ToArray(),
				FacetGroup = new()
				{
					Name = f.Name,
					Code = f.CampaignProductCode,
					CreatedAt = utcNow,
					UpdatedAt = utcNow,
					Description = f.Description,
					Hash = null,
					FacetGroupFacets = [],
				},
				DeletedAt = null,
			});
		}
	}
}
