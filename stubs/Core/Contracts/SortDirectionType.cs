// Stands in for the maker's framework Core.Contracts.SortDirectionType; both spellings name the same two values.
namespace Core.Contracts;

public enum SortDirectionType
{
    Ascending = 0,
    Descending = 1,
    Asc = Ascending,
    Desc = Descending
}
