namespace Campaign.Management.Campaigns;

/// <summary>
/// Campaign reads and writes of the geo part, over the scoped CampaignDbContext.
/// </summary>
public interface ICampaignRepository
{
    /// <summary>
    /// The tracking campaign set.
    /// </summary>
    IQueryable<Storage.Campaign> Campaigns { get; }

    /// <summary>
    /// A live campaign with its live mechanics, filters and hash groups, tracked; throws when there is none.
    /// </summary>
    Task<Storage.Campaign> GetCampaignById(Guid id, CancellationToken ct);

    Task<Storage.Campaign> GetCampaignWithMechanicsById(Guid id, CancellationToken ct);

    Task<Storage.Campaign?> GetCampaignByCode(string code, CancellationToken ct);

    IQueryable<Storage.Campaign> GetCampaigns();

    void Add(Storage.Campaign campaign);

    Task<int> SaveChangesAsync(CancellationToken ct);
}
