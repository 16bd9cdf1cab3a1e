// Stands in for the maker's framework Core.Contracts.IPageableRequest: a zero-based page and an optional page size.
namespace Core.Contracts;

public interface IPageableRequest
{
    uint Page { get; }

    uint? PageCount { get; }

    /// <summary>
    /// The page as given and the page size: 10 when unset or 0, at most 1000.
    /// </summary>
    (uint Page, uint PageCount) GetNormalizedValues()
        => (Page, PageCount is null or 0 ? 10u : Math.Min(PageCount.Value, 1000u));
}
