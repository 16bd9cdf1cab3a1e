/*
 * Pairs a Guid identifier with a string code in one transfer object.
 */
namespace Campaign.Management.Campaigns;

public class IdCodeDto
{
    public Guid Id { get; set; }

    public string Code { get; set; }
}
