namespace EldeTia.Database.Helper;

/// <summary>
/// Where the columns of a data document's table members sit in the document's text,
/// for the GUI to select for review when it opens one.
/// </summary>
/// <remarks>
/// <para>
/// <b>The columns, not the names.</b> Only the values of <c>"columns"</c> properties are
/// read as column names; other <c>"name"</c> properties in the document are not columns.
/// </para>
/// <para>
/// <b>Positions, not a parse.</b> These are character offsets and lengths into the
/// document's text, so a column occurring twice in one document yields both spans. This
/// is a lexical scan, quote- and escape-aware, rather than a JSON parse; the offsets and
/// lengths are over the same text, so no line or column numbers are computed (see <see
/// cref="TextSpan"/>).
/// </para>
/// </remarks>
public static class DataDocumentColumns
{
    /// <summary>
    /// Yields each distinct non-empty column name of every <c>"columns"</c> array in the
    /// document, in order of first appearance.
    /// </summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="documentText"/> is <see langword="null"/>.</exception>
    public static IReadOnlyList<string> Names(string documentText)
    {
        ArgumentNullException.ThrowIfNull(documentText);

        var names = new List<string>();
        // Names compare ignoring case, so "Id" and "ID" are one name, and the spelling seen first
        // is the one kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var columns in ColumnLists(documentText))
        {
            foreach (var column in columns)
            {
                // Escapes stay as written, so a name holding an escape is compared and returned in
                // its escaped form.
                var name = Unquote(documentText, column);
                // An empty string element ("") is never yielded as a name.
                if (name.Length > 0 && seen.Add(name))
                {
                    names.Add(name);
                }
            }
        }

        return names;
    }

    /// <summary>
    /// The span of <paramref name="columnName"/> in each <c>"columns"</c> array that names it,
    /// each followed by the span of the element at that position in every later array of the
    /// same length &#x2014; the rows under it &#x2014; up to the next <c>"columns"</c> array;
    /// empty when <c>columnName</c> is null or whitespace.
    /// </summary>
    /// <remarks>
    /// Names compare ordinally ignoring case.
    /// </remarks>
    /// <exception cref="System.ArgumentNullException"><paramref name="documentText"/> is <see langword="null"/>.</exception>
    public static IReadOnlyList<TextSpan> Find(string documentText, string columnName)
    {
        ArgumentNullException.ThrowIfNull(documentText);

        if (string.IsNullOrWhiteSpace(columnName))
        {
            return [];
        }

        var spans = new List<TextSpan>();
        // The position matched in the most recent "columns" array and that array's length;
        // each "columns" array resets the match.
        var index = -1;
        var arity = 0;

        foreach (var (columns, named) in Arrays(documentText))
        {
            if (named)
            {
                index = -1;
                arity = columns.Count;
                // Only the first matching position in an array is used, so a duplicate name within
                // one "columns" array adds one span.
                for (var i = 0; i < columns.Count; i++)
                {
                    if (string.Equals(Unquote(documentText, columns[i]), columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        spans.Add(new TextSpan(columns[i].Offset, columns[i].Length));
                        break;
                    }
                }
            }
            else if (index >= 0 && columns.Count == arity)
            {
                spans.Add(new TextSpan(columns[index].Offset, columns[index].Length));
            }
        }

        return spans;
    }

    /// <summary>Every <c>"columns"</c> array in the document, in document order.</summary>
    private static IEnumerable<IReadOnlyList<Element>> ColumnLists(string text)
        => Arrays(text).Where(array => array.Named).Select(array => array.Columns);

    /// <summary>
    /// Every array in the document, line by line in document order, with whether it is
    /// the value of a <c>"columns"</c> property.
    /// </summary>
    /// <remarks>
    /// Scanning line by line bounds every name to its own line: a name whose closing quote
    /// is missing leaves its array open to the end of that line, and one array's malformation
    /// cannot absorb the rest of the document.
    /// </remarks>
    private static IEnumerable<(IReadOnlyList<Element> Columns, bool Named)> Arrays(string text)
    {
        var start = 0;
        while (start < text.Length)
        {
            // Lines split on '\n' only. A preceding '\r' stays inside the line as whitespace and
            // is never part of an element.
            var lineEnd = text.IndexOf('\n', start);
            if (lineEnd < 0)
            {
                lineEnd = text.Length;
            }

            foreach (var array in ArraysIn(text, start, lineEnd))
            {
                yield return array;
            }

            // Past the last line, start moves beyond text.Length and the loop ends.
            start = lineEnd + 1;
        }
    }

    /// <summary>One line's <see cref="Arrays"/> scan; leftovers at the line's end are discarded, the next line is independent.</summary>
    private static List<(IReadOnlyList<Element> Columns, bool Named)> ArraysIn(string text, int start, int end)
    {
        var arrays = new List<(IReadOnlyList<Element>, bool)>();
        var current = new List<Element>();
        var inArray = false;
        var inString = false;
        var escaped = false;
        var simple = false;
        var elementStart = -1;
        // This is the last string closed outside an array on this line, the candidate member name
        // for the next '['.
        var closingQuote = -1;

        for (var i = start; i < end; i++)
        {
            var c = text[i];

            if (inString)
            {
                // A string left open ends with its line.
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
                    if (!inArray)
                    {
                        // Strings inside an array are elements, never keys, so they do not replace
                        // the candidate name.
                        closingQuote = i;
                    }
                }
                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    // A span starts at an element's opening quote, the same offset as a
                    // non-string element's first character.
                    if (inArray && elementStart < 0)
                    {
                        elementStart = i;
                    }
                    break;

                case '[':
                    if (inArray)
                    {
                        // A nested array is not scanned: the enclosing one is abandoned
                        // along with it.
                        inArray = false;
                        current.Clear();
                    }
                    else
                    {
                        inArray = true;
                        current.Clear();
                        elementStart = -1;
                        // The array counts as "columns" only if the key's closing quote is on this
                        // same line, before the '['. A key on the line above never qualifies.
                        simple = closingQuote > start && EndsWithKey(text, start, closingQuote, "columns");
                    }
                    break;

                case ',':
                case ']':
                    if (inArray)
                    {
                        if (elementStart >= 0)
                        {
                            var stop = i;
                            // Whitespace before the comma or bracket is trimmed, so in "[ 1 , 2 ]"
                            // the first element spans just "1".
                            while (stop > elementStart && char.IsWhiteSpace(text[stop - 1]))
                            {
                                stop--;
                            }
                            current.Add(new Element(elementStart, stop - elementStart));
                            elementStart = -1;
                        }

                        if (c == ']')
                        {
                            // The elements are copied because current is cleared and reused for
                            // the next array on this line.
                            arrays.Add((current.ToArray(), simple));
                            inArray = false;
                            simple = false;
                            // The key is cleared so a second array on the same line needs its own
                            // "columns" key.
                            closingQuote = -1;
                        }
                    }
                    break;

                default:
                    if (inArray && elementStart < 0 && !char.IsWhiteSpace(c))
                    {
                        // An unquoted element &#x2014; a number, <c>true</c>, <c>false</c> or
                        // <c>null</c> &#x2014; starts at its first character.
                        elementStart = i;
                    }
                    break;
            }
        }
        // An array still open at the line's end is never yielded.
        return arrays;
    }

    /// <summary>Whether the text before the string ending at <paramref name="quoteEnd"/> is the member name <paramref name="key"/>.</summary>
    private static bool EndsWithKey(string text, int start, int quoteEnd, string key)
    {
        // For "columns" (7 characters) ending at quoteEnd q, the opening quote must sit at q - 8.
        // A longer key such as "xcolumns" has 'x' there and fails.
        var keyStart = quoteEnd - key.Length - 1;
        return keyStart >= start
            && text[keyStart] == '"'
            && string.Compare(text, keyStart + 1, key, 0, key.Length, StringComparison.Ordinal) == 0;
    }

    /// <summary>The textual element: quotes shed, JSON escapes left as written.</summary>
    private static string Unquote(string text, Element element)
    {
        var raw = text.Substring(element.Offset, element.Length);
        // Only a string with quotes at both ends is shed. A lone quote and unquoted values such as
        // null come back as written.
        return raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"'
            ? raw[1..^1]
            : raw;
    }

    /// <summary>An array element's position in the document text.</summary>
    private readonly record struct Element(int Offset, int Length);
}
