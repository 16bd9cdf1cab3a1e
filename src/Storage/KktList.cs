/*
 * Holds a KKT list by Id, with a nullable deletion timestamp.
 */
namespace Campaign.Storage;

public class KktList
{
    public Guid Id { get; set; }
    public DateTime? DeletedAt { get; set; }
}
