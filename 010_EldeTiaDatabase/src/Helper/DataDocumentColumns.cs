namespace EldeTia.Database.Helper;

/// <summary>
/// A character range in a document's text: what an editor selects to show where a name occurs.
/// </summary>
public readonly record struct TextSpan(int Offset, int Length);

/// <summary>
/// Reads and locates the column names a document's row arrays carry.
/// </summary>
/// <remarks>
/// <para>
/// A column list is an array written on a single line under the key <c>"columns"</c>; the arrays that
/// follow it with as many elements are taken as its rows. The text is scanned line by line, not parsed:
/// strings are skipped whole and arrays that hold other arrays are left out.
/// </para>
/// <para>
/// Spans are in the document's own characters, which is what an editor addresses.
/// </para>
/// </remarks>
public static class DataDocumentColumns
{
    /// <summary>
    /// Every name the document's column lists declare, each once, in the order first declared.
    /// </summary>
    public static IReadOnlyList<string> Names(string documentText)
    {
        ArgumentNullException.ThrowIfNull(documentText);

        var names = new List<string>();
        // Names differing only in case count as one, and the first spelling is kept. For example,
        // "Id" and "ID" yield "Id".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var elements in ColumnLists(documentText))
        {
            foreach (var element in elements)
            {
                var name = Unquote(documentText, element);
                // An empty element such as "" declares no name.
                if (name.Length > 0 && seen.Add(name))
                {
                    names.Add(name);
                }
            }
        }

        return names;
    }

    /// <summary>
    /// <paramref name="columnName"/> in each column list that declares it, and the value at its position in
    /// every following array of as many elements.
    /// </summary>
    /// <remarks>
    /// Empty when nothing is given or nothing occurs. Within each column list only the first occurrence is
    /// found.
    /// </remarks>
    public static IReadOnlyList<TextSpan> Find(string documentText, string columnName)
    {
        ArgumentNullException.ThrowIfNull(documentText);

        if (string.IsNullOrWhiteSpace(columnName))
        {
            return [];
        }

        var spans = new List<TextSpan>();

        // The position of the name in the latest column list, and that list's length.
        var first = -1;
        // Rows are recognized only by having as many elements as the latest column list.
        var distance = 0;
        foreach (var (elements, initiates) in Arrays(documentText))
        {
            // Every new column list resets the match. When the name is absent from it, the arrays
            // that follow yield nothing until the next list.
            if (initiates)
            {
                first = -1;
                distance = elements.Count;
                for (var i = 0; i < elements.Count; i++)
                {
                    // The span covers the element, quotes included.
                    if (!string.Equals(Unquote(documentText, elements[i]), columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    first = i;
                    spans.Add(new TextSpan(elements[i].Offset, elements[i].Length));
                    break;
                }

                continue;
            }

            // For example, columns ["id","name"] give position 1, and every later two-element
            // array yields its second element, whatever key it sits under.
            if (first >= 0 && elements.Count == distance)
            {
                spans.Add(new TextSpan(elements[first].Offset, elements[first].Length));
            }
        }

        return spans;
    }

    /// <summary>
    /// The arrays that declare a column list.
    /// </summary>
    private static IEnumerable<IReadOnlyList<Element>> ColumnLists(string text)
    {
        foreach (var (elements, declaration) in Arrays(text))
        {
            if (declaration)
            {
                yield return elements;
            }
        }
    }

    /// <summary>
    /// Every array in the text, line by line, with whether it declares a column list.
    /// </summary>
    private static IEnumerable<(IReadOnlyList<Element> Elements, bool Initiates)> Arrays(string text)
    {
        var lineStart = 0;
        while (lineStart < text.Length)
        {
            // Lines split on '\n'. A '\r' left at the end of a line counts as whitespace in the
            // scan.
            var lineEnd = text.IndexOf('\n', lineStart);
            if (lineEnd < 0)
            {
                lineEnd = text.Length;
            }

            foreach (var array in ArraysIn(text, lineStart, lineEnd))
            {
                yield return array;
            }

            lineStart = lineEnd + 1;
        }
    }

    /// <summary>
    /// The arrays closed on the line at <paramref name="start"/>..<paramref name="end"/>, each with whether
    /// its key is <c>"columns"</c>. An array holding another array is dropped.
    /// </summary>
    private static List<(IReadOnlyList<Element> Elements, bool Initiates)> ArraysIn(string text, int start, int end)
    {
        var arrays = new List<(IReadOnlyList<Element> Elements, bool Initiates)>();
        var current = new List<Element>();
        var inside = false;
        var inString = false;
        var escaped = false;
        var declares = false;
        var elementStart = -1;
        var keyEnd = -1; // The closing quote of the latest string outside an array.

        // The scan state starts fresh on every line, so an array that is not closed on the line
        // where it opened is never reported.
        for (var at = start; at < end; at++)
        {
            var c = text[at];
            if (inString)
            {
                // An escaped quote does not end the string.
                if (escaped)
                {
                    escaped = false;
                }
                else if (c == '\\')
                {
                    escaped = true;
                }
                else if (c == '"')
                {
                    inString = false;
                    if (!inside)
                    {
                        // Only strings outside an array can serve as the key of the next array.
                        keyEnd = at;
                    }
                }

                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    // An element that is a string starts at its opening quote, so its span
                    // includes the quotes.
                    if (inside && elementStart < 0)
                    {
                        elementStart = at;
                    }

                    break;
                case '[':
                    // The enclosing array and the one opened here are both given up, and scanning
                    // resumes at the next '[' on the line.
                    if (inside)
                    {
                        // A nested array: the enclosing one is not a flat list.
                        inside = false;
                        current.Clear();
                        break;
                    }

                    inside = true;
                    current.Clear();
                    elementStart = -1;
                    // The array declares a column list only when the latest string before it on
                    // this line is exactly "columns", compared case-sensitively.
                    declares = keyEnd > start && EndsWithKey(text, start, keyEnd, "columns");
                    break;
                // A comma or bracket outside an array falls to the default case, which ignores it.
                case ',' or ']' when inside:
                    if (elementStart >= 0)
                    {
                        // Trailing whitespace is not part of the element.
                        var end2 = at;
                        // For example, in "[ 1 , 2 ]" the first element is "1", with length 1.
                        while (end2 > elementStart && char.IsWhiteSpace(text[end2 - 1]))
                        {
                            end2--;
                        }

                        current.Add(new Element(elementStart, end2 - elementStart));
                        elementStart = -1;
                    }

                    if (c == ']')
                    {
                        // The list is copied because current is reused for the next array.
                        arrays.Add(([.. current], declares));
                        inside = false;
                        declares = false;
                        // The key is cleared so that a second array on the same line needs a key
                        // of its own.
                        keyEnd = -1;
                    }

                    break;
                default:
                    if (inside && elementStart < 0 && !char.IsWhiteSpace(c))
                    {
                        // A number or a keyword.
                        elementStart = at;
                    }

                    break;
            }
        }

        return arrays;
    }

    /// <summary>
    /// Whether the string closed at <paramref name="quoteEnd"/> is <paramref name="key"/>, opened no earlier
    /// than <paramref name="start"/>.
    /// </summary>
    private static bool EndsWithKey(string text, int start, int quoteEnd, string key)
    {
        // For the key "columns", with its closing quote at 20, the opening quote must be at 12.
        var open = quoteEnd - key.Length - 1;
        return open >= start
               && text[open] == '"'
               && string.Compare(text, open + 1, key, 0, key.Length, StringComparison.Ordinal) == 0;
    }

    /// <summary>The element's text without its surrounding quotes.</summary>
    private static string Unquote(string text, Element element)
    {
        var raw = text.Substring(element.Offset, element.Length);
        // Only surrounding quotes are stripped. Escape sequences and unquoted numbers or keywords
        // come back exactly as written.
        return raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"'
            ? raw[1..^1]
            : raw;
    }

    private readonly record struct Element(int Offset, int Length);
}
