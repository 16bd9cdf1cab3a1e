/*
 * One prohibition row joining two accept groups by id, soft-deleted through DeletedAt.
 */
namespace Campaign.Storage;

public class AcceptGroupProhibition
{
    public Guid Id { get; set; }
    public Guid FirstGroupId { get; set; }
    public Guid SecondGroupId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
