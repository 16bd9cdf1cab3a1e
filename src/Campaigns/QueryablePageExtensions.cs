/*
 * Streams a query as async pages in the order the query already has, adding only a cursor filter
 * and Skip/Take.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;

namespace Campaign.Management.Campaigns;

/// <summary>
/// Reads a query page by page (Skip/Take), starting after the row whose key is the cursor.
/// </summary>
public static class QueryablePageExtensions
{
    public record Page<T>(IReadOnlyList<T> Collection);

    public static async IAsyncEnumerable<Page<T>> ToPageAsAsyncEnum<T>(
        this IQueryable<T> query, int size, Expression<Func<T, Guid>> key, Guid? cursor,
        [EnumeratorCancellation] CancellationToken ct)
    {
        if (cursor is { } after)
        {
            // The cursor test is built as an expression tree so the query provider can translate
            // key.CompareTo(cursor) > 0.
            var compare = Expression.Call(key.Body, nameof(Guid.CompareTo), null, Expression.Constant(after));
            query = query.Where(Expression.Lambda<Func<T, bool>>(
                Expression.GreaterThan(compare, Expression.Constant(0)), key.Parameters));
        }

        for (var skip = 0; ; skip += size)
        {
            var items = await query.Skip(skip).Take(size).ToListAsync(ct);
            if (items.Count == 0) yield break;
            yield return new Page<T>(items);
            // A short page ends the stream without another query. For example, 250 rows at size
            // 100 give pages of 100, 100 and 50, while exactly 200 rows cost a third, empty query.
            if (items.Count < size) yield break;
        }
    }
}
