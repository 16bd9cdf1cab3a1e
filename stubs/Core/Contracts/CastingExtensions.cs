// Stands in for the maker's framework Core.Contracts.CastingExtensions.
namespace Core.Contracts;

public static class CastingExtensions
{
    public static T As<T>(this object value) => (T)value;
}
