/*
 * Holds a facet by Id, with a nullable deletion timestamp.
 */
namespace Campaign.Storage;

public class Facet
{
    public Guid Id { get; set; }
    public DateTime? DeletedAt { get; set; }
}
