/*
 * Stores and serves accept groups and the pairwise prohibitions between them through the Entity
 * Framework context, with paged search, single lookup, create, update and soft delete. A
 * prohibition row links two groups as First and Second, and it counts for both of them, so each
 * read and diff joins the rows where a group is on either side. Deletion only stamps DeletedAt,
 * and reads filter those rows out with NotDeleted or a DeletedAt check. Create and Update save
 * their changes and then call Get, so callers get back the state as it was stored.
 */
using Campaign.Management.Contracts.AcceptGroups;
using Campaign.Storage;
using Core.Contracts;
using Core.Contracts.Http;
using Core.Exceptions;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using Core.Storage.EntityFrameworkCore.Http;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Collections.Immutable;

namespace Campaign.Management.AcceptGroups;

public class AcceptGroupManager : IAcceptGroupManager
{
    private readonly CampaignDbContext _dbContext;
    /// <summary>
    /// Only Create runs this validator; Update uses the same request type without it.
    /// </summary>
    private readonly IValidator<CreateAcceptGroupRequest> _createRequestValidator;

    public AcceptGroupManager(
        CampaignDbContext dbContext,
        IValidator<CreateAcceptGroupRequest> createRequestValidator)
    {
        _dbContext = dbContext;
        _createRequestValidator = createRequestValidator;
    }

    /// <summary>
    /// Returns id and name pairs for groups that are not deleted, optionally filtered by a
    /// case-insensitive substring match on the name.
    /// </summary>
    public async Task<PageableReadOnlyCollection<IdNameDto>> GetSuggest(GetAcceptGroupsSuggestionRequest request, CancellationToken ct = new())
    {
        var query = _dbContext.AcceptGroups.AsNoTracking().NotDeleted().AsQueryable();

        if (!string.IsNullOrWhiteSpace(request?.Name))
            query = query.Where(x => EF.Functions.ILike(x.Name, $"%{request.Name}%"));

        // Id breaks ties between equal names, which keeps the row order stable from page to page.
        query = query.OrderBy(x => x.Name).ThenBy(x => x.Id);

        return await query.Select(x => new IdNameDto
        {
            Id = x.Id,
            Name = x.Name,
        }).ToPageableReadOnlyCollectionAsync(request, ct);
    }

    /// <summary>
    /// Reads without tracking and loads both sides of the prohibitions so that
    /// StorageEntityToContract can build the full prohibited set; throws NotFoundException for a
    /// missing or soft-deleted id.
    /// </summary>
    public async Task<GetAcceptGroupsPageResponseElement> Get(Guid id, CancellationToken ct = new())
    {
        var existing = await _dbContext.AcceptGroups
            .AsNoTracking()
            .Include(x => x.FirstAcceptGroupProhibitions)
            .Include(x => x.SecondAcceptGroupProhibitions)
            .NotDeleted()
            .SingleOrDefaultAsync(x => x.Id == id, ct);

        if (existing == null)
            throw new NotFoundException();

        return StorageEntityToContract(existing);
    }

    public async Task<PageableReadOnlyCollection<GetAcceptGroupsPageResponseElement>> GetPage(GetAcceptGroupsPageRequest request, CancellationToken ct = new())
    {
        var query = _dbContext.AcceptGroups
                .AsNoTracking()
                .Include(x => x.FirstAcceptGroupProhibitions)
                .Include(x => x.SecondAcceptGroupProhibitions)
                .NotDeleted()
                .AsQueryable();

        if (!string.IsNullOrWhiteSpace(request?.Name))
            query = query.Where(x => EF.Functions.ILike(x.Name, $"%{request.Name}%"));

        var rawEntities = await query
                .SortWithOptions(request)
                .ToPageableReadOnlyCollectionAsync(request, ct);

        // The mapping runs on the page after it is loaded, so the prohibition filtering happens in
        // memory rather than in SQL.
        return rawEntities.Select(StorageEntityToContract);
    }

    public async Task<GetAcceptGroupsPageResponseElement> Create(CreateAcceptGroupRequest request)
    {
        await _createRequestValidator.ValidateAndThrowAsync(request);

        var utcNow = DateTime.UtcNow;
        // When SimultaneousAcceptsCount is omitted it defaults to 1, and CreatedAt and UpdatedAt
        // share one timestamp.
        var newAcceptGroup = new AcceptGroup
        {
            Id = Guid.NewGuid(),
            CreatedAt = utcNow,
            UpdatedAt = utcNow,

            Name = request.Name,
            SimultaneousAcceptsCount = request.SimultaneousAcceptsCount ?? 1,
            IsAutomaticallyAcceptable = request.IsAutomaticallyAcceptable
        };

        _dbContext.AcceptGroups.Add(newAcceptGroup);

        if (request.ProhibitsGroupsWithIds.NotEmpty())
        {
            // Every requested id becomes a row with the new group as First, and the rows are saved
            // together with the group in one SaveChangesAsync.
            var prohibitions = request.ProhibitsGroupsWithIds
                .Select(x => new AcceptGroupProhibition
                {
                    Id = Guid.NewGuid(),
                    CreatedAt = utcNow,
                    FirstGroupId = newAcceptGroup.Id,
                    SecondGroupId = x
                });

            _dbContext.AcceptGroupProhibitions.AddRange(prohibitions);
        }

        await _dbContext.SaveChangesAsync();

        // Reloads through Get so the response includes the prohibition rows that were just saved.
        return await Get(newAcceptGroup.Id);
    }

    /// <summary>
    /// Applies a partial update to a tracked entity; null Name or SimultaneousAcceptsCount keeps
    /// the stored value, but IsAutomaticallyAcceptable is always overwritten.
    /// </summary>
    public async Task<GetAcceptGroupsPageResponseElement> Update(Guid id, CreateAcceptGroupRequest request)
    {
        var existing = await _dbContext.AcceptGroups
            .NotDeleted()
            .Include(x => x.FirstAcceptGroupProhibitions)
            .Include(x => x.SecondAcceptGroupProhibitions)
            .Where(x => x.Id == id)
            .SingleOrDefaultAsync();

        if (existing == null)
            throw new NotFoundException();

        var utcNow = DateTime.UtcNow;
        existing.UpdatedAt = utcNow;
        existing.Name = request.Name ?? existing.Name;
        existing.SimultaneousAcceptsCount = request.SimultaneousAcceptsCount ?? existing.SimultaneousAcceptsCount;
        existing.IsAutomaticallyAcceptable = request.IsAutomaticallyAcceptable;

        // A null or empty list leaves the existing prohibitions as they are, so this branch can
        // only replace a non-empty set.
        if (request.ProhibitsGroupsWithIds.NotEmpty())
        {
            // Collects the live prohibited ids from both sides, the same set that
            // StorageEntityToContract reports.
            var currentProhibitions = existing.FirstAcceptGroupProhibitions
                .Where(x => !x.DeletedAt.HasValue)
                .Select(x => x.SecondGroupId)
                .Union(existing.SecondAcceptGroupProhibitions
                    .Where(x => !x.DeletedAt.HasValue)
                    .Select(x => x.FirstGroupId)
                )
                .ToImmutableHashSet();

            // Example: if the current set is {A, B} and the request lists {B, C}, then C is added
            // here and A is deleted below, while B is left alone.
            var idsToAdd = request.ProhibitsGroupsWithIds
                .Except(currentProhibitions);

            if (idsToAdd.NotEmpty())
            {
                // New rows always put this group as First, whichever side held any earlier
                // pairing.
                var newProhibitions = idsToAdd
                    .Select(x => new AcceptGroupProhibition
                    {
                        Id = Guid.NewGuid(),
                        CreatedAt = utcNow,
                        FirstGroupId = existing.Id,
                        SecondGroupId = x
                    });

                _dbContext.AcceptGroupProhibitions.AddRange(newProhibitions);
            }

            var idsToDelete = currentProhibitions.Except(request.ProhibitsGroupsWithIds);

            if (idsToDelete.NotEmpty())
            {
                // Soft-deletes the matching live rows on either side, and the tracked changes go
                // out in the SaveChangesAsync below.
                foreach (var x in existing.FirstAcceptGroupProhibitions
                             .Where(x => !x.DeletedAt.HasValue && idsToDelete.Contains(x.SecondGroupId))
                             .Union(existing.SecondAcceptGroupProhibitions
                                 .Where(x => !x.DeletedAt.HasValue && idsToDelete.Contains(x.FirstGroupId))))
                {
                    x.DeletedAt = utcNow;
                }
            }
        }

        await _dbContext.SaveChangesAsync();

        return await Get(existing.Id);
    }

    /// <summary>
    /// Soft-deletes the group and cascades the same DeletedAt to its prohibitions on both sides and
    /// to its campaign links.
    /// </summary>
    public async Task Delete(Guid id)
    {
        var existing = await _dbContext.AcceptGroups
            .NotDeleted()
            .Include(x => x.FirstAcceptGroupProhibitions)
            .Include(x => x.SecondAcceptGroupProhibitions)
            .Include(x => x.CampaignAcceptGroups)
            .Where(x => x.Id == id)
            .SingleOrDefaultAsync();

        if (existing == null)
            throw new NotFoundException();

        var utcNow = DateTime.UtcNow;
        existing.DeletedAt = utcNow;

        foreach (var prohibition in existing.FirstAcceptGroupProhibitions.Union(existing.SecondAcceptGroupProhibitions))
        {
            // ??= keeps the original deletion time of rows that were already deleted.
            prohibition.DeletedAt ??= utcNow;
        }

        foreach (var campaignAcceptGroup in existing.CampaignAcceptGroups)
        {
            campaignAcceptGroup.DeletedAt ??= utcNow;
        }

        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Builds the prohibited ids as a union of both sides' live rows, which drops duplicates when a
    /// pair is stored in both directions.
    /// </summary>
    private GetAcceptGroupsPageResponseElement
        StorageEntityToContract(AcceptGroup entity) => new GetAcceptGroupsPageResponseElement
        {
            Id = entity.Id,
            CreatedAt = entity.CreatedAt,
            UpdatedAt = entity.UpdatedAt,

            Name = entity.Name,
            SimultaneousAcceptsCount = entity.SimultaneousAcceptsCount,
            IsAutomaticallyAcceptable = entity.IsAutomaticallyAcceptable,
            ProhibitsGroupsWithIds = entity.FirstAcceptGroupProhibitions
                .Where(x => !x.DeletedAt.HasValue)
                .Select(x => x.SecondGroupId)
                .Union(entity.SecondAcceptGroupProhibitions
                    .Where(x => !x.DeletedAt.HasValue)
                    .Select(x => x.FirstGroupId))
                .ToImmutableList(),
        };
}
