using Newtonsoft.Json;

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
    /// Called with each page's ids before the page is streamed; not part of the JSON request.
    /// </summary>
    [JsonIgnore]
    public Func<IEnumerable<Guid>, CancellationToken, Task>? Callback { get; set; }

    public Task<Func<IEnumerable<Guid>, CancellationToken, Task>?> GetCallbackAndAwaitToken()
        => Task.FromResult(Callback);
}
