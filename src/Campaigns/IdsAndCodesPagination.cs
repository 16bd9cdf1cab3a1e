namespace Campaign.Management.Campaigns;

/// <summary>
/// Page size and the id after which EnumerateIdsAndCodes starts.
/// </summary>
public class IdsAndCodesPagination
{
    public int Size { get; set; } = 100;

    public Guid? Cursor { get; set; }
}
