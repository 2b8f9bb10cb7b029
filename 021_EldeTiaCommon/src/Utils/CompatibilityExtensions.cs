using System;
using System.Collections.Generic;

namespace EldeTia.Common.Utils;

/// <summary>
/// Replacements for Java List and String operations used by the diff-match-patch port.
/// </summary>
internal static class CompatibilityExtensions
{
    /// <summary>
    /// Removes count items at start, inserts objects there and returns the removed items. An
    /// invalid range throws before the list is changed.
    /// </summary>
    public static List<T> Splice<T>(this List<T> input, int start, int count, params T[] objects)
    {
        var removed = input.GetRange(start, count);
        input.RemoveRange(start, count);
        input.InsertRange(start, objects);
        return removed;
    }

    /// <summary>
    /// The end index is exclusive. "abcdef".JavaSubstring(1, 4) is "bcd".
    /// </summary>
    public static string JavaSubstring(this string s, int begin, int end)
    {
        return s.Substring(begin, end - begin);
    }
}
