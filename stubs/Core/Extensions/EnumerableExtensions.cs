// Stands in for the maker's framework collection helpers in Core.Extensions.
namespace Core.Extensions;

public static class EnumerableExtensions
{
    public static bool NotEmpty<T>(this IEnumerable<T>? source) => source?.Any() == true;

    public static bool Empty<T>(this IEnumerable<T>? source) => !source.NotEmpty();

    public static void ForAll<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
        {
            action(item);
        }
    }

    public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> source, int size) => source.Chunk(size);
}
