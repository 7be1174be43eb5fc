/*
 * Small sequence helpers: one drops the nulls from a sequence of nullable values, the other
 * removes listed items from a list.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class CollectionExtensions
{
    public static IEnumerable<T> ExceptNull<T>(this IEnumerable<T?> source) where T : struct
    {
        return source.Where(a => a.HasValue).Select(a => a!.Value);
    }

    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            // This removes only the first equal occurrence for each item; items not in the list
            // are skipped.
            list.Remove(item);
        }
    }
}
