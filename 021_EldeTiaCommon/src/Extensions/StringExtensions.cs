namespace EldeTia.Common.Extensions;

public static class StringExtensions
{
    public static bool EqualsIgnoreCase(this string? value, string? other)
    {
        return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// False for a null value.
    /// </summary>
    public static bool ContainsIgnoreCase(this string? value, string part)
    {
        return value != null && value.Contains(part, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Consecutive pieces of at most size characters; the last may be shorter.
    /// </summary>
    public static IEnumerable<string> SplitBy(this string value, int size)
    {
        for (int i = 0; i < value.Length; i += size)
        {
            yield return value.Substring(i, Math.Min(size, value.Length - i));
        }
    }
}
