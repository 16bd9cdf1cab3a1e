/*
 * Reads and writes campaigns through the injected CampaignDbContext. The single-campaign reads
 * share one include chain of live mechanics, filters, hash groups and related data, split into
 * several SQL queries. They differ in tracking and in how a miss is reported. Add only stages a
 * campaign, and SaveChangesAsync writes it.
 */
using Campaign.Storage;
using Core.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Campaigns;

public class CampaignRepository : ICampaignRepository
{
    private readonly CampaignDbContext _dbContext;

    public CampaignRepository(CampaignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// The raw set: it is tracked and lacks the NotDeleted filter that the other reads apply.
    /// </summary>
    public IQueryable<Storage.Campaign> Campaigns => _dbContext.Campaigns;

    /// <summary>
    /// The result is tracked, so changes to it are written by SaveChangesAsync; a miss throws
    /// NotFoundException.
    /// </summary>
    public async Task<Storage.Campaign> GetCampaignById(Guid id, CancellationToken ct) =>
        await QueryCampaign().SingleOrDefaultAsync(c => c.Id == id, ct)
        ?? throw new NotFoundException($"Campaign {id} not found");

    /// <summary>
    /// Loads the same data as GetCampaignById but untracked, so edits to the result are not saved.
    /// </summary>
    public async Task<Storage.Campaign> GetCampaignWithMechanicsById(Guid id, CancellationToken ct) =>
        await QueryCampaign().AsNoTracking().SingleOrDefaultAsync(c => c.Id == id, ct)
        ?? throw new NotFoundException($"Campaign {id} not found");

    /// <summary>
    /// Returns null on a miss; SingleOrDefaultAsync throws if two live campaigns share the code.
    /// </summary>
    public Task<Storage.Campaign?> GetCampaignByCode(string code, CancellationToken ct) =>
        QueryCampaign().SingleOrDefaultAsync(c => c.Code == code, ct);

    /// <summary>
    /// Returns live campaigns untracked, with no related data loaded.
    /// </summary>
    public IQueryable<Storage.Campaign> GetCampaigns() => _dbContext.Campaigns.NotDeleted().AsNoTracking();

    public void Add(Storage.Campaign campaign) => _dbContext.Campaigns.Add(campaign);

    /// <summary>
    /// Returns the number of state entries written.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken ct) => _dbContext.SaveChangesAsync(ct);

    /// <summary>
    /// Live campaigns with what the output mappers read; mechanics, their filters and hash groups only live ones.
    /// </summary>
    private IQueryable<Storage.Campaign> QueryCampaign() => _dbContext.Campaigns
        .Include(c => c.CampaignMechanics.Where(m => m.DeletedAt == null))
        .ThenInclude(m => m.FilterMechanicsGeoObjects.Where(g => g.DeletedAt == null))
        .Include(c => c.CampaignMechanics.Where(m => m.DeletedAt == null))
        .ThenInclude(m => m.FilterMechanicsRetailers.Where(r => r.DeletedAt == null))
        .Include(c => c.CampaignsHashGroups.Where(h => h.DeletedAt == null))
        .Include(c => c.PublisherCampaigns)
        .Include(c => c.CampaignAdditionalGroups)
        .Include(c => c.CampaignFacetGroups)
        .ThenInclude(c => c.FacetGroup)
        .Include(c => c.OnlyForKktLists)
        .Include(c => c.ExceptForKktLists)
        .Include(c => c.Owner)
        .Include(c => c.Brand)
        .Include(c => c.CampaignAcceptGroups)
        .ThenInclude(c => c.AcceptGroup)
        .Include(c => c.CampaignCampaignTags)
        .ThenInclude(c => c.Tag)
        .Include(c => c.CampaignGroup)
        .ThenInclude(c => c.CampaignGroupItems)
        .AsSplitQuery()
        .NotDeleted();
}
