/*
 * Wraps a nullable Guid, so the object can exist while its Id is unset.
 */
namespace Campaign.Management.Campaigns;

public class IdDto
{
    public Guid? Id { get; set; }
}
