// Stands in for the maker's framework Core.Contracts.Http.PageableReadOnlyCollection<T>: one page of items and the total count.
namespace Core.Contracts.Http;

public class PageableReadOnlyCollection<T>
{
    public PageableReadOnlyCollection()
    {
    }

    public PageableReadOnlyCollection(uint totalCount, IEnumerable<T> items)
    {
        TotalCount = totalCount;
        Items = items.ToList();
    }

    public uint TotalCount { get; set; }

    public IReadOnlyList<T> Items { get; set; } = [];

    public PageableReadOnlyCollection<TResult> Select<TResult>(Func<T, TResult> selector)
        => new(TotalCount, Items.Select(selector));
}
