/*
 * A brand that a campaign refers to through BrandId; soft-deleted via DeletedAt.
 */
namespace Campaign.Storage;

public class Brand
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public DateTime? DeletedAt { get; set; }
}
