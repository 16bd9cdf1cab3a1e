// Stands in for the maker's framework Core.Storage.EntityFrameworkCore.CommonInterfacesEntityExtensions:
// soft-delete filter and lookup by id over any entity with a DeletedAt / Id property.
using System.Linq.Expressions;
using Core.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Core.Storage.EntityFrameworkCore;

public static class CommonInterfacesEntityExtensions
{
    /// <summary>
    /// Rows whose DeletedAt (DateTime? or DateTimeOffset?) is null.
    /// </summary>
    public static IQueryable<T> NotDeleted<T>(this IQueryable<T> source)
    {
        var entity = Expression.Parameter(typeof(T), "x");
        var deletedAt = Expression.Property(entity, "DeletedAt");
        var isNull = Expression.Equal(deletedAt, Expression.Constant(null, deletedAt.Type));
        return source.Where(Expression.Lambda<Func<T, bool>>(isNull, entity));
    }

    /// <summary>
    /// The row whose Guid Id equals id; NotFoundException when there is none.
    /// </summary>
    public static async Task<T> FindByGuid<T>(this IQueryable<T> source, Guid id, CancellationToken ct = default)
    {
        var entity = Expression.Parameter(typeof(T), "x");
        Expression<Func<Guid>> idValue = () => id;
        var equal = Expression.Equal(Expression.Property(entity, "Id"), idValue.Body);
        return await source.FirstOrDefaultAsync(Expression.Lambda<Func<T, bool>>(equal, entity), ct)
               ?? throw new NotFoundException($"{typeof(T).Name} {id} not found");
    }
}
