using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Campaign.Storage;

public class CampaignDbContext : DbContext
{
    public CampaignDbContext(DbContextOptions<CampaignDbContext> options) : base(options)
    {
    }

    public DbSet<Campaign> Campaigns { get; set; } = null!;
    public DbSet<CampaignMechanics> CampaignMechanics { get; set; } = null!;
    public DbSet<CampaignFacetGroup> CampaignFacetGroups { get; set; } = null!;
    public DbSet<FacetGroup> FacetGroups { get; set; } = null!;
    public DbSet<CampaignAdditionalGroup> CampaignAdditionalGroups { get; set; } = null!;
    public DbSet<PublisherCampaign> PublisherCampaigns { get; set; } = null!;
    public DbSet<Publisher> Publishers { get; set; } = null!;
    public DbSet<Brand> Brands { get; set; } = null!;
    public DbSet<CampaignOwner> CampaignOwners { get; set; } = null!;
    public DbSet<CampaignTag> CampaignTags { get; set; } = null!;
    public DbSet<CampaignCampaignTag> CampaignCampaignTags { get; set; } = null!;
    public DbSet<CampaignAcceptGroup> CampaignAcceptGroups { get; set; } = null!;
    public DbSet<AcceptGroup> AcceptGroups { get; set; } = null!;
    public DbSet<AcceptGroupProhibition> AcceptGroupProhibitions { get; set; } = null!;
    public DbSet<CampaignGroup> CampaignGroups { get; set; } = null!;
    public DbSet<CampaignGroupItem> CampaignGroupItems { get; set; } = null!;
    public DbSet<KktList> KktLists { get; set; } = null!;
    public DbSet<Track> Tracks { get; set; } = null!;
    public DbSet<TrackReceipt> TrackReceipts { get; set; } = null!;
    public DbSet<TrackReceiptItem> TrackReceiptItems { get; set; } = null!;
    public DbSet<FilterMechanicsGeoObject> FilterMechanicsGeoObjects { get; set; } = null!;
    public DbSet<FilterMechanicsRetailer> FilterMechanicsRetailers { get; set; } = null!;
    public DbSet<CampaignsHashGroup> CampaignsHashGroups { get; set; } = null!;

    public StorageJson Json { get; } = new();

    public Task<int> ExecuteSaveChangesAsync(CancellationToken cancellationToken) => SaveChangesAsync(cancellationToken);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Campaign>(e =>
        {
            // These receive dates of unspecified kind from the DTOs.
            e.Property(x => x.StartedAt).HasColumnType("timestamp without time zone");
            e.Property(x => x.FinishedAt).HasColumnType("timestamp without time zone");
            e.Property(x => x.Constraints).HasConversion(
                v => JsonConvert.SerializeObject(v),
                v => JsonConvert.DeserializeObject<CampaignConstraints>(v));
            e.HasOne(x => x.Owner).WithMany(x => x.Campaigns).HasForeignKey(x => x.OwnerId);
            e.HasOne(x => x.Brand).WithMany().HasForeignKey(x => x.BrandId);
            e.HasMany(x => x.CampaignMechanics).WithOne().HasForeignKey(x => x.CampaignId);
            e.HasMany(x => x.PublisherCampaigns).WithOne().HasForeignKey(x => x.CampaignId);
            e.HasMany(x => x.CampaignFacetGroups).WithOne().HasForeignKey(x => x.CampaignId);
            e.HasMany(x => x.CampaignAdditionalGroups).WithOne().HasForeignKey(x => x.CampaignId);
            e.HasMany(x => x.CampaignAcceptGroups).WithOne().HasForeignKey(x => x.CampaignId);
            e.HasMany(x => x.CampaignCampaignTags).WithOne().HasForeignKey(x => x.CampaignId);
            e.HasMany(x => x.OnlyForKktLists).WithOne().HasForeignKey(x => x.CampaignId);
            e.HasMany(x => x.ExceptForKktLists).WithOne().HasForeignKey(x => x.CampaignId);
            e.HasMany(x => x.CampaignsHashGroups).WithOne().HasForeignKey(x => x.CampaignId);
            e.HasOne(x => x.CampaignGroup).WithOne().HasForeignKey<CampaignGroup>(x => x.CampaignId);
            e.HasOne(x => x.CampaignGroupItem).WithOne().HasForeignKey<CampaignGroupItem>(x => x.CampaignId);
        });

        modelBuilder.Entity<CampaignMechanics>(e =>
        {
            e.Property(x => x.DistributionSegmentLimits).HasConversion(
                v => JsonConvert.SerializeObject(v),
                v => JsonConvert.DeserializeObject<Dictionary<string, long>>(v));
            e.Property(x => x.UniqueBuyersMetadata).HasConversion(
                v => v.ToString(Formatting.None),
                v => JObject.Parse(v));
            e.HasMany(x => x.FilterMechanicsGeoObjects).WithOne().HasForeignKey(x => x.CampaignMechanicsId);
            e.HasMany(x => x.FilterMechanicsRetailers).WithOne().HasForeignKey(x => x.CampaignMechanicsId);
            e.HasOne(x => x.HashGroup).WithOne().HasForeignKey<CampaignsHashGroup>(x => x.CampaignMechanicsId);
        });

        modelBuilder.Entity<CampaignsHashGroup>(e =>
        {
            e.HasIndex(x => x.HashValues).HasMethod("gin");
            e.HasIndex(x => x.CampaignMechanicsId).IsUnique().HasFilter("\"DeletedAt\" IS NULL");
        });

        modelBuilder.Entity<CampaignFacetGroup>().HasOne(x => x.FacetGroup).WithMany().HasForeignKey(x => x.FacetGroupId);
        modelBuilder.Entity<FacetGroup>().HasMany(x => x.FacetGroupFacets).WithOne().HasForeignKey(x => x.FacetGroupId);
        modelBuilder.Entity<FacetGroupFacet>().HasOne(x => x.Facet).WithMany().HasForeignKey(x => x.FacetId);

        modelBuilder.Entity<AcceptGroup>(e =>
        {
            e.HasMany(x => x.FirstAcceptGroupProhibitions).WithOne().HasForeignKey(x => x.FirstGroupId);
            e.HasMany(x => x.SecondAcceptGroupProhibitions).WithOne().HasForeignKey(x => x.SecondGroupId);
            e.HasMany(x => x.CampaignAcceptGroups).WithOne(x => x.AcceptGroup).HasForeignKey(x => x.AcceptGroupId);
        });

        modelBuilder.Entity<CampaignCampaignTag>(e =>
        {
            e.HasKey(x => new { x.CampaignId, x.CampaignTagId });
            e.HasOne(x => x.Tag).WithMany().HasForeignKey(x => x.CampaignTagId);
        });
        modelBuilder.Entity<CampaignKktList>().HasKey(x => new { x.CampaignId, x.KktListId });
        modelBuilder.Entity<ExceptedCampaignKktList>().HasKey(x => new { x.CampaignId, x.KktListId });

        modelBuilder.Entity<CampaignGroup>()
            .HasMany(x => x.CampaignGroupItems).WithOne(x => x.CampaignGroup).HasForeignKey(x => x.CampaignGroupId);

        modelBuilder.Entity<Track>(e =>
        {
            e.HasOne(x => x.Campaign).WithMany().HasForeignKey(x => x.CampaignId);
            e.HasOne(x => x.CampaignMechanics).WithMany().HasForeignKey(x => x.CampaignMechanicsId);
            e.HasMany(x => x.TrackReceipts).WithOne(x => x.Track).HasForeignKey(x => x.TrackId);
            e.HasMany(x => x.TrackReceiptItems).WithOne(x => x.Track).HasForeignKey(x => x.TrackId);
        });
    }
}
