namespace Campaign.Management.Campaigns;

/// <summary>
/// Carries campaign ids and codes to look up together.
/// </summary>
public class GetIdsAndCodesRequest
{
    public IReadOnlyCollection<Guid> Ids { get; set; }
    
    public IReadOnlyCollection<string> Codes { get; set; }

    public IdsAndCodesPagination Pagination { get; set; } = new();

    /// <summary>
    /// No caller registers a per-page callback, so there is none to await.
    /// </summary>
    public Task<Func<IEnumerable<Guid>, CancellationToken, Task>?> GetCallbackAndAwaitToken()
        => Task.FromResult<Func<IEnumerable<Guid>, CancellationToken, Task>?>(null);
}
