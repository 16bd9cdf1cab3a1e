/*
 * Applies one partial update request to many campaigns at once. It first validates the request and
 * passes the retailer group lists to a separate command, then loads the matching non-deleted
 * campaigns with their publisher links and tags. Each campaign is changed in memory, and only the
 * parts the request supplies are touched. Publisher links are soft-deleted or revived rather than
 * removed. Each changed campaign is saved on its own inside its own audit scope, so a failed save
 * is logged and discarded while the loop continues.
 */
using Core.Contracts.Exceptions;
using Core.Contracts.Exceptions.Codes;
using Core.Contracts.Exceptions.Factory;
using Core.Contracts.Exceptions.Types;
using Core.Contracts.Http;
using Campaign.Contracts;
using Campaign.Management.Campaigns.Validation;
using Campaign.Management.Campaigns.ValidateRetailersGroups;
using Campaign.Management.Contracts;
using Campaign.Storage;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using Core.Storage.EntityFrameworkCore.Http;
using Core.Storage.EntityFrameworkCore.Http.QueryExtensions;
using Core.Storage.EntityFrameworkCore.Http.Sieves;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using FluentValidation;
using Audit.Core;
using NotFoundException = Core.Exceptions.NotFoundException;

namespace Campaign.Management.Campaigns;

public partial class CampaignManager : ICampaignManager
{
    /// <summary>
    /// TotalCount counts the ids passed in, including duplicates and ids with no live campaign.
    /// AffectedCount counts only campaigns that had changes and saved successfully. For example, 5
    /// ids with 3 campaigns found, 2 of them changed and one save failing, gives Total 5 and
    /// Affected 1.
    /// </summary>
    public async Task<TotalAndAffectedCountDto?> MassUpdateAsync(IEnumerable<Guid> ids, CampaignMassUpdateRequest request)
    {
        // Validation runs before any read, so a request rejected here changes no campaign.
        await new CampaignBulkUpdateValidator().ValidateAndThrowAsync(request);
        // The include and exclude group lists go to this command before any campaign is loaded.
        // The same lists are copied onto every campaign further down.
        await _mediator.Send(new ValidateRetailersGroups.Command(
            request.IncludeRetailersGroupsIds, request.ExcludeRetailersGroupsIds));
        
        // The publisher links are loaded with each campaign, including soft-deleted ones, because
        // each update mode compares the request against them. Ids without a live campaign are
        // skipped here.
        var campaigns = await _dbContext.Campaigns.NotDeleted()
            .Where(o => ids.Contains(o.Id))
            .Include(o => o.PublisherCampaigns)
            .Include(o => o.CampaignCampaignTags).ThenInclude(cct => cct.Tag)
            .ToListAsync();
        
        var result = new TotalAndAffectedCountDto { TotalCount = (uint)ids.Count() };
        // This single timestamp is shared by every publisher link created or soft-deleted in this
        // call. UpdatedAt reads the clock again for each campaign.
        var now = DateTime.UtcNow;

        foreach (var campaign in campaigns)
        {
            // Each campaign gets its own audit scope. It is saved only after the database save
            // succeeds and is disposed at the end of the iteration either way.
            using var scope = _campaignAudit.GetScope(campaign);
            // This flag records that a field was assigned, not that its value differs. Sending a
            // campaign's current status still counts it as affected.
            var hasChanges = false;

            // When PublisherIds is null, the links are left alone and the mode is ignored.
            if (request.PublisherIds != null)
            {
                switch (request.PublishersUpdateMode)
                {
                    // Default makes the active links match the request. For example, active {A,B}
                    // and requested {B,C} soft-deletes A, adds C and keeps B.
                    case CampaignPublishersUpdateMode.Default:
                        foreach (var campaignPublisher in campaign.PublisherCampaigns.Where(o =>
                                     !request.PublisherIds.Contains(o.PublisherId) && o.DeletedAt == null))
                        {
                            campaignPublisher.DeletedAt = now;
                            hasChanges = true;
                        }

                        // A publisher whose only link is soft-deleted gets a new link row, not a
                        // revived one.
                        foreach (var requestPublisherId in request.PublisherIds.Where(requestPublisherId =>
                                     campaign.PublisherCampaigns.All(o => o.PublisherId != requestPublisherId || o.DeletedAt != null)))
                        {
                            await _dbContext.PublisherCampaigns.AddAsync(new PublisherCampaign
                            {
                                CampaignId = campaign.Id,
                                PublisherId = requestPublisherId,
                                Id = Guid.NewGuid(),
                                CreatedAt = now
                            });
                            hasChanges = true;
                        }

                        break;
                    // Add revives a soft-deleted link or creates a missing one. Links that are
                    // already active stay untouched, and no link is deleted.
                    case CampaignPublishersUpdateMode.Add:
                        foreach (var requestPublisherId in request.PublisherIds)
                        {
                            var campaignPublisher = campaign.PublisherCampaigns.FirstOrDefault(o =>
                                o.PublisherId == requestPublisherId);
                            if (campaignPublisher != null && campaignPublisher.DeletedAt != null)
                            {
                                campaignPublisher.DeletedAt = null;
                                hasChanges = true;
                                continue;
                            }

                            if (campaignPublisher == null)
                            {
                                await _dbContext.PublisherCampaigns.AddAsync(new PublisherCampaign
                                {
                                    Id = Guid.NewGuid(),
                                    CampaignId = campaign.Id,
                                    PublisherId = requestPublisherId,
                                    CreatedAt = now
                                });
                                hasChanges = true;
                            }
                        }

                        break;
                    // Remove soft-deletes only active links. Requested ids without an active link
                    // are ignored.
                    case CampaignPublishersUpdateMode.Remove:
                        foreach (var requestPublisherId in request.PublisherIds)
                        {
                            var campaignPublisher = campaign.PublisherCampaigns.FirstOrDefault(o =>
                                o.PublisherId == requestPublisherId && o.DeletedAt == null);
                            if (campaignPublisher != null)
                            {
                                campaignPublisher.DeletedAt = now;
                                hasChanges = true;
                            }
                        }

                        break;
                }
            }

            if (request.StartedAt is not null)
            {
                // .Date drops the time of day, so a value at 15:30 is stored as midnight of the
                // same day.
                campaign.StartedAt = request.StartedAt.Value.Date;
                hasChanges = true;
            }

            if (request.FinishedAt is not null)
            {
                campaign.FinishedAt = request.FinishedAt.Value.Date;
                hasChanges = true;
            }

            if (request.Status is not null)
            {
                campaign.Status = request.Status.Value;
                hasChanges = true;
            }

            if (request.Budget is not null)
            {
                campaign.Budget = request.Budget.Value;
                hasChanges = true;
            }

            if (request.Owner != null)
            {
                campaign.OwnerId = request.Owner.Id;
                hasChanges = true;
            }

            if (request.Brand != null)
            {
                campaign.BrandId = request.Brand.Id;
                hasChanges = true;
            }

            if (request.TaxationTypes != null)
            {
                campaign.TaxationTypes = request.TaxationTypes.ToArray();
                hasChanges = true;
            }

            // OnlyForInns and ExceptForInns are kept mutually exclusive, and writing one sets the
            // other to null. If the request carries both, OnlyForInns wins. If it carries neither,
            // nothing changes in any mode.
            switch (request.InnsMode)
            {
                case InnsUpdateMode.Add:
                    if (request.OnlyForInns != null)
                    {
                        campaign.ExceptForInns = null;
                        // Union removes duplicates and puts the request's values first. Existing
                        // {x} with requested {y,x} gives {y,x}. An existing ExceptForInns list is
                        // discarded, not merged.
                        campaign.OnlyForInns = request.OnlyForInns.Union(campaign.OnlyForInns ?? Array.Empty<string>()).ToArray();
                        hasChanges = true;
                    }
                    else if (request.ExceptForInns != null)
                    {
                        campaign.OnlyForInns = null;
                        campaign.ExceptForInns = request.ExceptForInns.Union(campaign.ExceptForInns ?? Array.Empty<string>()).ToArray();
                        hasChanges = true;
                    }

                    break;
                case InnsUpdateMode.Remove:
                    if (request.OnlyForInns != null)
                    {
                        campaign.ExceptForInns = null;
                        // The result can be an empty array rather than null. Existing {x,y} minus
                        // {x,z} gives {y}.
                        campaign.OnlyForInns = (campaign.OnlyForInns ?? Array.Empty<string>()).Except(request.OnlyForInns).ToArray();
                        hasChanges = true;
                    }
                    else if (request.ExceptForInns != null)
                    {
                        campaign.OnlyForInns = null;
                        campaign.ExceptForInns = (campaign.ExceptForInns ?? Array.Empty<string>()).Except(request.ExceptForInns).ToArray();
                        hasChanges = true;
                    }

                    break;
                // Default and Replace overwrite the chosen list with the request's values.
                case InnsUpdateMode.Default:
                case InnsUpdateMode.Replace:
                    if (request.OnlyForInns != null)
                    {
                        campaign.ExceptForInns = null;
                        campaign.OnlyForInns = request.OnlyForInns;
                        hasChanges = true;
                    }
                    else if (request.ExceptForInns != null)
                    {
                        campaign.OnlyForInns = null;
                        campaign.ExceptForInns = request.ExceptForInns;
                        hasChanges = true;
                    }

                    break;
            }

            // Both retailer group lists are replaced wholesale, never merged.
            if (request.IncludeRetailersGroupsIds != null)
            {
                campaign.IncludeRetailersGroupsIds = request.IncludeRetailersGroupsIds.ToArray();
                hasChanges = true;
            }

            if (request.ExcludeRetailersGroupsIds != null)
            {
                campaign.ExcludeRetailersGroupsIds = request.ExcludeRetailersGroupsIds.ToArray();
                hasChanges = true;
            }

            if (hasChanges)
            {
                // UpdatedAt is stamped only when at least one field was assigned.
                campaign.UpdatedAt = DateTime.UtcNow;
                try
                {
                    // The save stores every pending tracked change, including the publisher links
                    // added to the context above.
                    await _dbContext.SaveChangesAsync();

                    // The count is raised before the audit save. If the audit save then throws,
                    // the campaign stays counted and only the warning is logged.
                    result.AffectedCount += 1;
                    await scope.SaveAsync();
                }
                catch(Exception e)
                {
                    // The failed changes are dropped, so the next campaign's save neither stores nor
                    // retries them. The failure is logged and the loop goes on with the next campaign.
                    foreach (var entry in _dbContext.ChangeTracker.Entries().Where(e => e.State != EntityState.Unchanged).ToList())
                        entry.State = EntityState.Detached;
                    // The warning carries the exception. Nothing is rethrown, so the caller learns
                    // of the failure only through a lower AffectedCount.
                    _logger.LogWarning(e, "Exception occured on update campaign");
                }
            }
        }

        // The result is always a non-null object, even when no campaign matched.
        return result;
    }
}
