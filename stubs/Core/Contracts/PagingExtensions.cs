// Stands in for the maker's framework paging and sorting helpers over IQueryable/IEnumerable (Core.Contracts.Http).
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Core.Contracts.Http;

public static class PagingExtensions
{
    public static IQueryable<T> SortWithOptions<T, TSortBy>(this IQueryable<T> source,
        IQueryableSortOptions<T, TSortBy>? options)
        => options?.SortQueryable(source) ?? source;

    public static IOrderedQueryable<T> OrderByWithOrderDirection<T, TKey>(this IQueryable<T> source,
        Expression<Func<T, TKey>> key, SortOptionsDirection direction)
        => direction == SortOptionsDirection.Desc ? source.OrderByDescending(key) : source.OrderBy(key);

    public static async Task<PageableReadOnlyCollection<T>> ToPageableReadOnlyCollectionAsync<T>(
        this IQueryable<T> source, IPagingOptions? options, CancellationToken ct = default)
    {
        var totalCount = (uint)await source.CountAsync(ct);
        var (skip, take) = Normalize(options);
        return new PageableReadOnlyCollection<T>(totalCount, await source.Skip(skip).Take(take).ToListAsync(ct));
    }

    public static IEnumerable<T> PageWithOptions<T>(this IEnumerable<T> source, IPagingOptions? options)
    {
        var (skip, take) = Normalize(options);
        return source.Skip(skip).Take(take);
    }

    public static PageableReadOnlyCollection<T> ToPageableReadOnlyCollection<T>(this IEnumerable<T> source)
    {
        var items = source.ToList();
        return new PageableReadOnlyCollection<T>((uint)items.Count, items);
    }

    /// <summary>
    /// Page size is PageCount, else DefaultPageCount, kept within [MinPageCount, MaxPageCount]; a limit of 0
    /// counts as unset (default 10, no upper bound). The page is zero-based.
    /// </summary>
    private static (int Skip, int Take) Normalize(IPagingOptions? options)
    {
        var size = options?.PageCount ?? (options?.DefaultPageCount is > 0 and var d ? d : 10u);
        size = Math.Max(size, Math.Max(options?.MinPageCount ?? 1u, 1u));
        if (options?.MaxPageCount is > 0 and var max)
        {
            size = Math.Min(size, max);
        }

        var take = (int)Math.Min(size, int.MaxValue);
        return ((int)Math.Min((long)(options?.Page ?? 0) * take, int.MaxValue), take);
    }
}
