/*
 * Maps the storage entities to PostgreSQL through EF Core: one DbSet per table, plus the settings
 * in OnModelCreating that conventions cannot infer. These are the column types of the campaign
 * dates, JSON text conversions through Newtonsoft.Json, a UTC conversion for track times, a
 * filtered unique index, the two prohibition relationships and three composite keys. Program
 * creates the schema from this model at start with EnsureCreated, so a change here reaches only a
 * database created afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Campaign.Storage;

public class CampaignDbContext : DbContext
{
    /// <summary>
    /// Options, including the Npgsql provider and the connection string, come from the AddDbContext
    /// registration.
    /// </summary>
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

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Campaign>(e =>
        {
            // These receive dates of unspecified kind from the DTOs.
            e.Property(x => x.StartedAt).HasColumnType("timestamp without time zone");
            // Same as StartedAt: the clock reading is stored, and values are read back with
            // unspecified kind.
            e.Property(x => x.FinishedAt).HasColumnType("timestamp without time zone");
            // Null skips the converter and stays null; other values go through JsonConvert with
            // default settings, not the Program serializer.
            e.Property(x => x.Constraints).HasConversion(
                v => JsonConvert.SerializeObject(v),
                v => JsonConvert.DeserializeObject<CampaignConstraints>(v));
        });

        modelBuilder.Entity<CampaignMechanics>(e =>
        {
            // The dictionary is written as JSON object text and read back in the same shape.
            e.Property(x => x.DistributionSegmentLimits).HasConversion(
                v => JsonConvert.SerializeObject(v),
                v => JsonConvert.DeserializeObject<Dictionary<string, long>>(v));
            // Stored as compact JSON text; JObject.Parse throws when the column holds JSON that is
            // not an object.
            e.Property(x => x.UniqueBuyersMetadata).HasConversion(
                v => v.ToString(Formatting.None),
                v => JObject.Parse(v));
        });

        // Date bounds sent without a UTC offset arrive as unspecified kind; they are taken as UTC.
        var utc = new ValueConverter<DateTime, DateTime>(
            v => v.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(v, DateTimeKind.Utc) : v.ToUniversalTime(), v => v);
        modelBuilder.Entity<Track>(e =>
        {
            // For example, an unspecified value of 10:00 is kept as 10:00 UTC, while a local value
            // of 10:00 at offset +03:00 becomes 07:00 UTC. Reads return the stored value
            // unchanged.
            e.Property(x => x.CreatedAt).HasConversion(utc);
            e.Property(x => x.UpdatedAt).HasConversion(utc);
        });

        modelBuilder.Entity<CampaignsHashGroup>(e =>
        {
            // At most one hash group with DeletedAt unset per mechanics, while soft-deleted rows
            // may repeat the id. The column name is quoted because PostgreSQL folds unquoted names
            // to lower case.
            e.HasIndex(x => x.CampaignMechanicsId).IsUnique().HasFilter("\"DeletedAt\" IS NULL");
        });

        // Two relationships to the same type: conventions cannot tell them apart.
        modelBuilder.Entity<AcceptGroup>(e =>
        {
            // WithOne() has no navigation, so a prohibition does not point back to its groups;
            // finding all prohibitions of a group needs both collections.
            e.HasMany(x => x.FirstAcceptGroupProhibitions).WithOne().HasForeignKey(x => x.FirstGroupId);
            e.HasMany(x => x.SecondAcceptGroupProhibitions).WithOne().HasForeignKey(x => x.SecondGroupId);
        });

        // The pair of ids is the key, so a campaign holds one link row per tag. With soft
        // deletion, adding a tag again must reuse that row, as a second row with the same pair
        // cannot be inserted.
        modelBuilder.Entity<CampaignCampaignTag>().HasKey(x => new { x.CampaignId, x.CampaignTagId });
        // The same pair-key rule applies to limited and to excluded KKT lists.
        modelBuilder.Entity<CampaignKktList>().HasKey(x => new { x.CampaignId, x.KktListId });
        modelBuilder.Entity<ExceptedCampaignKktList>().HasKey(x => new { x.CampaignId, x.KktListId });
    }
}
