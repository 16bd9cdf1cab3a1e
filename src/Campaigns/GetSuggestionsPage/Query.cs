using Core.Contracts;

namespace Campaign.Management.Campaigns.GetSuggestionsPage;

/// <summary>
/// A page of campaign suggestions; every filter left null is off.
/// </summary>
public class Query : IPageableRequest
{
    public uint Page { get; set; }
    public uint? PageCount { get; set; }

    /// <summary>
    /// An empty list matches no campaign.
    /// </summary>
    public IReadOnlyCollection<string>? Codes { get; set; }
    public string? CodeStartsWith { get; set; }
    public DateTime? ActualOn { get; set; }
    public bool? IsProcessable { get; set; }
    public Guid? PublisherId { get; set; }

    public SortType SortBy { get; set; }

    /// <summary>
    /// Anything but Ascending sorts descending.
    /// </summary>
    public SortDirectionType? SortDirection { get; set; }

    public enum SortType
    {
        CreatedAt,
        UpdatedAt
    }
}
