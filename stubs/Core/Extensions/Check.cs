// Stands in for the maker's framework argument checks in Core.Extensions (Check.NotNull and the NotNull extension).
namespace Core.Extensions;

public static class Check
{
    public static T NotNull<T>(T value, string paramName) => value ?? throw new ArgumentNullException(paramName);
}

public static class CheckExtensions
{
    public static T NotNull<T>(this T value, string paramName) => Check.NotNull(value, paramName);
}
