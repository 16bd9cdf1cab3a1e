// Stands in for the maker's framework Core.Contracts.Http.SortOptionsDirection; both spellings name the same two values.
namespace Core.Contracts.Http;

public enum SortOptionsDirection
{
    Asc = 0,
    Desc = 1,
    ASC = Asc,
    DESC = Desc
}
