// Stands in for the Publishers service's storage (Platform.Publishers.Storage.PublisherDbContext): reads the "Publishers"
// table that CampaignDbContext maps in the same database.
using Microsoft.EntityFrameworkCore;

namespace Platform.Publishers.Storage;

public class PublisherDbContext : DbContext
{
    public PublisherDbContext(DbContextOptions<PublisherDbContext> options) : base(options)
    {
    }

    public DbSet<Publisher> Publishers => Set<Publisher>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
        => modelBuilder.Entity<Publisher>().ToTable("Publishers");
}
