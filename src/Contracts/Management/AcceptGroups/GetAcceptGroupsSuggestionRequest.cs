namespace Campaign.Management.Contracts.AcceptGroups;

/// <summary>
/// Accept groups whose name contains Name, ordered by name.
/// </summary>
public class GetAcceptGroupsSuggestionRequest : IPagingOptions
{
    uint IPagingOptions.MinPageCount => 1;
    uint IPagingOptions.MaxPageCount => 100;
    uint IPagingOptions.DefaultPageCount => 10;
    public uint Page { get; set; }
    public uint? PageCount { get; set; }

    public string? Name { get; set; }
}
