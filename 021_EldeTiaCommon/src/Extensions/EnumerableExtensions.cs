namespace EldeTia.Common.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// Splits the list into consecutive lists of at most chunkSize items.
    /// </summary>
    public static List<List<T>> ChunkBy<T>(this List<T> source, int chunkSize)
    {
        return source.Select((x, i) => new { Index = i, Value = x })
            .GroupBy(x => x.Index / chunkSize)
            .Select(x => x.Select(v => v.Value).ToList())
            .ToList();
    }

    public static void Apply<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
        {
            action(item);
        }
    }
}
