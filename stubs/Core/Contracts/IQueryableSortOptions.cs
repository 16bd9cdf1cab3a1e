// Stands in for the maker's framework Core.Contracts.Http.IQueryableSortOptions: a request that sorts a query.
namespace Core.Contracts.Http;

public interface IQueryableSortOptions<TEntity, TSortBy>
{
    IOrderedQueryable<TEntity> SortQueryable(IQueryable<TEntity> source);
}
