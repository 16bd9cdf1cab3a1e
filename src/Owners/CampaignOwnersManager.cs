/*
 * Serves reads and writes of campaign owners against CampaignDbContext, turning storage entities
 * into the CampaignOwner model whose Campaigns field holds only a campaign count. Every lookup
 * starts from NotDeleted, and deletion stamps DeletedAt instead of removing the row. Create checks
 * input through the injected FluentValidation validator, while Update checks for blank and
 * duplicate names itself. Delete is refused while any non-deleted campaign still points at the
 * owner.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Campaign.Storage;
using Core.Contracts.Http;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;
using Core.Storage.EntityFrameworkCore.Http;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Owners;

public class CampaignOwnersManager : ICampaignOwnersManager
{
    private readonly CampaignDbContext _dbContext;
    private readonly IValidator<CreateOrUpdateCampaignOwnerRequest> _createCampaignOwnerRequestValidator;

    public CampaignOwnersManager(
        CampaignDbContext dbContext,
        IValidator<CreateOrUpdateCampaignOwnerRequest> createCampaignOwnerRequestValidator)
    {
        _dbContext = dbContext;
        _createCampaignOwnerRequestValidator = createCampaignOwnerRequestValidator;
    }

    /// <summary>
    /// Filters by a case-insensitive substring of the name, sorts and pages with the request's
    /// options, and counts each owner's campaigns inside the same query; for example Name "corp"
    /// becomes the ILike pattern "%corp%", matching "Big Corp".
    /// </summary>
    public async Task<PageableReadOnlyCollection<CampaignOwner>> Get(GetCampaignOwnersPageableRequest pageableRequest, CancellationToken ct = default)
    {
        var query = _dbContext.CampaignOwners.NotDeleted().AsQueryable();

        if (!string.IsNullOrWhiteSpace(pageableRequest.Name))
            query = query.Where(o =>
                EF.Functions.ILike(o.Name, $"%{pageableRequest.Name}%"));

        // The anonymous projection keeps the per-owner count, limited to campaigns whose DeletedAt
        // is null, in the database query; mapping to CampaignOwner happens afterwards on the
        // loaded page.
        var campaignOwnersPage = await query
            .SortWithOptions(pageableRequest)
            .Select(o => new
            {
                o.Id,
                o.Name,
                o.CreatedAt,
                o.UpdatedAt,
                CampaignTotalCount = o.Campaigns.Count(c => c.DeletedAt == null),
            })
            .ToPageableReadOnlyCollectionAsync(pageableRequest, ct);

        return new PageableReadOnlyCollection<CampaignOwner>()
        {
            TotalCount = campaignOwnersPage.TotalCount,
            Items = campaignOwnersPage.Items
                .Select(x => new CampaignOwner()
                {
                    Id = x.Id,
                    Name = x.Name,
                    CreatedAt = x.CreatedAt,
                    UpdatedAt = x.UpdatedAt,
                    Campaigns = new PageableReadOnlyCollection<object>() { TotalCount = (uint)x.CampaignTotalCount },
                })
                .ToList(),
        };
    }

    /// <summary>
    /// Throws NotFoundException for unknown or deleted ids, then runs a second query for the count
    /// of that owner's non-deleted campaigns.
    /// </summary>
    public async Task<CampaignOwner> Get(Guid id, CancellationToken ct = default)
    {
        var campaignOwner = await _dbContext.CampaignOwners
            .NotDeleted()
            .FirstOrDefaultAsync(o => o.Id == id, ct);

        if (campaignOwner is null)
            throw new NotFoundException();

        return new CampaignOwner()
        {
            Id = campaignOwner.Id,
            Name = campaignOwner.Name,
            CreatedAt = campaignOwner.CreatedAt,
            UpdatedAt = campaignOwner.UpdatedAt,
            Campaigns = new PageableReadOnlyCollection<object>()
            {
                TotalCount = (uint)await _dbContext.Campaigns.NotDeleted().Where(o => o.OwnerId == id).CountAsync(ct),
            }
        };
    }

    /// <summary>
    /// Same filter, sort and paging as the list query, but projects only Id and Name, so no
    /// campaign counts are computed.
    /// </summary>
    public async Task<PageableReadOnlyCollection<IdNameDto>> GetSuggest(GetCampaignOwnersPageableRequest pageableRequest, CancellationToken ct = default)
    {
        var query = _dbContext.CampaignOwners.NotDeleted().AsQueryable();

        if (!string.IsNullOrWhiteSpace(pageableRequest.Name))
            query = query.Where(o =>
                EF.Functions.ILike(o.Name, $"%{pageableRequest.Name}%"));

        return await query
        .SortWithOptions(pageableRequest)
        .Select(o => new IdNameDto()
        {
            Id = o.Id,
            Name = o.Name,
        })
        .ToPageableReadOnlyCollectionAsync(pageableRequest, ct);
    }

    /// <summary>
    /// Validation throws before anything is added to the context. The stored name is trimmed, and
    /// Id is read after SaveChangesAsync so the returned model carries the new entity's key.
    /// </summary>
    public async Task<CampaignOwner> Create(CreateOrUpdateCampaignOwnerRequest request)
    {
        await _createCampaignOwnerRequestValidator.ValidateAndThrowAsync(request);

        var entity = new Storage.CampaignOwner()
        {
            Name = request.Name.Trim(),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };

        _dbContext.Add(entity);
        await _dbContext.SaveChangesAsync();

        return new CampaignOwner()
        {
            Id = entity.Id,
            Name = entity.Name,
            CreatedAt = entity.CreatedAt,
            UpdatedAt = entity.UpdatedAt,
            Campaigns = new PageableReadOnlyCollection<object>()
        };
    }

    /// <summary>
    /// Checks run in order: a missing or deleted owner gives NotFoundException before the name is
    /// looked at, then a blank name fails, then a duplicate.
    /// </summary>
    public async Task<CampaignOwner> Update(Guid id, CreateOrUpdateCampaignOwnerRequest request)
    {
        var entity = await _dbContext.CampaignOwners
            .NotDeleted()
            .FirstOrDefaultAsync(o => o.Id == id)
            ?? throw new NotFoundException();

        if (string.IsNullOrWhiteSpace(request.Name))
            throw new NotValidException(new ValidationFailure("name", "invalid"));

        var name = request.Name.Trim();
        // Duplicates are sought only among other non-deleted owners, by exact equality on the
        // trimmed name, so saving an owner under its current name passes; "  Acme " becomes "Acme"
        // and fails if another non-deleted owner is named "Acme".
        if (await _dbContext.CampaignOwners.NotDeleted().AnyAsync(o => o.Id != entity.Id && o.Name == name))
            throw new NotValidException(new ValidationFailure("name", "duplicate"));

        entity.Name = name;
        entity.UpdatedAt = DateTime.UtcNow;

        await _dbContext.SaveChangesAsync();

        return new CampaignOwner
        {
            Id = entity.Id,
            CreatedAt = entity.CreatedAt,
            UpdatedAt = entity.UpdatedAt,
            Name = entity.Name,
            Campaigns = new PageableReadOnlyCollection<object>()
            {
                TotalCount = (uint)await _dbContext.Campaigns.NotDeleted().Where(o => o.OwnerId == entity.Id).CountAsync(),
            }
        };
    }

    /// <summary>
    /// Soft delete: the owner row stays, with DeletedAt and UpdatedAt stamped.
    /// </summary>
    public async Task Delete(Guid id)
    {
        var entity = await _dbContext.CampaignOwners
            .NotDeleted()
            .FirstOrDefaultAsync(o => o.Id == id)
            ?? throw new NotFoundException();

        // Any non-deleted campaign still owned blocks the delete with NotValidException carrying
        // "hasCampaigns".
        var hasCampaigns = await _dbContext.Campaigns.NotDeleted().Where(o => o.OwnerId == id).AnyAsync();
        if (hasCampaigns)
            throw new NotValidException("hasCampaigns");

        entity.DeletedAt = DateTime.UtcNow;
        entity.UpdatedAt = DateTime.UtcNow;

        await _dbContext.SaveChangesAsync();
    }
}
