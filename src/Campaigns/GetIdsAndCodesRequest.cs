namespace Campaign.Management.Campaigns;

/// <summary>
/// Carries campaign ids and codes to look up together.
/// </summary>
public class GetIdsAndCodesRequest
{
    public IReadOnlyCollection<Guid> Ids { get; set; }
    
    public IReadOnlyCollection<string> Codes { get; set; }
}
