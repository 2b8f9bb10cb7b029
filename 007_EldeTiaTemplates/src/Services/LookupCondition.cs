using System.Globalization;
using System.Text;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.Templates.Services;

/// <summary>
/// Reads a lookup's <c>When</c> closely enough to reckon with it.
/// </summary>
/// <remarks>
/// The condition is SQL the analysis treats as text, so this stays closer to a lexer
/// than to a parser -- enough to find the names and quote them, and deliberately blind
/// to anything it cannot promise to pass through intact.
/// </remarks>
public static class LookupCondition
{
    /// <summary>Whether <paramref name="when"/> holds a comment, which would truncate every condition the caller puts after it.</summary>
    public static string? ProblemWith(string when)
    {
        ArgumentNullException.ThrowIfNull(when);

        var index = 0;
        while (index < when.Length)
        {
            var character = when[index];

            // A comment marker inside a string or a bracketed name is text, not a comment, so each
            // quoted run is skipped whole. An unclosed run goes to the end of the text and ends
            // the scan.
            if (character is '"' or '\'' or '[')
            {
                index = EndOfQuoted(when, index, character == '[' ? ']' : character);
                continue;
            }

            // At reads past the end as '\0', so a trailing '-' or '/' is never taken for the start
            // of a comment.
            if ((character == '-' && At(when, index + 1) == '-')
                || (character == '/' && At(when, index + 1) == '*'))
            {
                return $"When=\"{when}\" holds a comment, which would take the rest of the statement with it";
            }

            index++;
        }

        return null;
    }

    /// <summary>
    /// Whether each condition in <paramref name="template"/> is statement text the caller
    /// can splice after its own expression, and whether it can never resolve.
    /// </summary>
    public static IEnumerable<string> ProblemsIn(DataTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        foreach (var table in template.Tables)
        {
            foreach (var column in table.Columns)
            {
                // A When that is only whitespace counts as absent here, as it does in
                // ProblemWith(table, lookup).
                foreach (var lookup in column.Lookups.Where(l => !string.IsNullOrWhiteSpace(l.When)))
                {
                    var problem = ProblemWith(lookup.When ?? string.Empty);
                    if (problem is not null)
                        yield return $"Column '{column.Name}' of table '{table.TableName}': {problem}";

                    // This sits inside the lookup loop, so it is reported once for each lookup
                    // with a When, not once per column.
                    if (column.Transient == true)
                        yield return $"Column '{column.Name}' of table '{table.TableName}' is Transient=\"true\", which writes it as NULL on every row, "
                            + "and its lookup has a When, whose other rows must keep their value. Remove Transient.";
                }

                if (column.XmlColumn is not { } xml)
                    continue;

                // A When on an XML column's lookup is reported at every depth of its Xpaths.
                foreach (var problem in xml.Xpaths.SelectMany(xpath => XpathProblems(table, xpath)))
                    yield return problem;
            }
        }
    }

    private static IEnumerable<string> XpathProblems(Table table, XmlColumnXpath xpath)
    {
        foreach (var lookup in xpath.Lookups.Where(l => !string.IsNullOrWhiteSpace(l.When)))
        {
            yield return $"Lookup table '{lookup.Table}' on XML path '{xpath.Select}' of table '{table.TableName}' "
                + "has When, which only a column's own lookup can have.";
        }

        // Nested Xpaths are walked recursively, so a When at any depth is reported against the
        // enclosing table.
        foreach (var problem in xpath.Xpaths.SelectMany(nested => XpathProblems(table, nested)))
            yield return problem;
    }

    /// <summary>
    /// Whether <paramref name="when"/>'s test holds where <paramref name="lookup"/> can ever be asked:
    /// <see langword="null"/> when it does, and otherwise the staged column that does not exist.
    /// </summary>
    public static string? ProblemWith(TableDefinition table, Lookup lookup)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(lookup);

        if (string.IsNullOrWhiteSpace(lookup.When))
            return null;

        // Only the names that can be tested: strings, digits, operators and the logic are left
        // for SQL to reject once the check spells them out.
        var named = new List<string>();
        // Qualify runs here only to collect names. The callback returns each name unchanged and
        // the rewritten text is discarded. A listed column is collected once per mention, outside
        // strings, comments, scopes and function calls.
        _ = Qualify(lookup.When, table.ColumnDefinitions.Select(c => c.Name), column =>
        {
            named.Add(column);
            return column;
        });

        // Only the first unstaged name is reported, and a name with no definition is passed over.
        foreach (var columnName in named)
        {
            // The deployment script stages a column by name, but only while `Include` is set;
            // it drops every column still marked Transient.
            if (table.GetColumnDefinition(columnName) is null or { Transient: false, Include: true })
                continue;

            return $"When=\"{lookup.When}\" on table '{table.Name}' names '{columnName}', which its deployment script does not stage. "
                + "Set Transient=\"false\" on it, or test another column.";
        }

        return null;
    }

    /// <summary>
    /// Whether <paramref name="lookup"/>'s miss is reported to it.
    /// </summary>
    /// <remarks>
    /// Only a lookup with a When, at least one criterion, and a <c>&lt;WhenNotFound&gt;</c>
    /// that does not ignore a miss at source.
    /// </remarks>
    public static bool CountsUnresolvedAtSource(Lookup lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);

        return !string.IsNullOrWhiteSpace(lookup.When)
            && lookup.Criterias.Count > 0
            && lookup.WhenNotFound is { IgnoreNotFoundAtSource: false };
    }

    /// <summary>
    /// Whether <paramref name="column"/> is one a miss of <paramref name="lookup"/> leaves
    /// to be written <c>NULL</c> on its own.
    /// </summary>
    /// <remarks>
    /// A lookup that is nullable or has its own <c>&lt;WhenNotFound&gt;</c> already answers each miss,
    /// and a column with a <see cref="ColumnDefinition.Generator"/> always writes non-null.
    /// </remarks>
    public static bool WarnsByDefault(
        ColumnDefinition column,
        Lookup lookup)
    {
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(lookup);

        // Criterias.Count > 0 is part of the pattern, so a lookup with no criteria never warns.
        return lookup is { WhenNotFound: null, Nullable: false, Criterias.Count: > 0 }
            && string.IsNullOrEmpty(column.Generator);
    }

    /// <summary>
    /// The <c>OR</c>ed test for "some source row <i>for this column</i> carries one of
    /// its lookups' criterion values" -- what the check must plainly not mean about <i>any</i> row,
    /// since a row for some other column resolving says nothing about this one's value.
    /// </summary>
    /// <remarks>
    /// A lookup's own <c>When</c> stays part of the row's text: a row the lookup was never
    /// going to consult says nothing about that column.
    /// </remarks>
    public static string DefaultNotFoundRows(IEnumerable<Lookup> lookups, Func<string, string> quote)
    {
        ArgumentNullException.ThrowIfNull(lookups);
        ArgumentNullException.ThrowIfNull(quote);

        var held = new List<string>();
        foreach (var lookup in lookups)
        {
            // Each criterion is named alias_column, as staged. For example, alias L with criteria
            // A and B, and quote wrapping in brackets, gives ([L_A] IS NOT NULL OR [L_B] IS NOT
            // NULL).
            var one = "("
                + string.Join(" OR ", lookup.Criterias.Select(c => quote(lookup.TableAlias + "_" + c.Column) + " IS NOT NULL"))
                + ")";

            // The When is parenthesised before the AND, so an OR inside it cannot slip out of the
            // conjunction.
            held.Add(string.IsNullOrWhiteSpace(lookup.When) ? one : $"(({lookup.When}) AND {one})");
        }

        // A single lookup's test comes back without an extra pair of parentheses.
        return held.Count == 1 ? held[0] : "(" + string.Join(" OR ", held) + ")";
    }

    /// <summary>
    /// The staged columns <paramref name="lookup"/>'s <c>Criteria</c> hold, and those of
    /// every Transient lookup on <paramref name="column"/>.
    /// </summary>
    /// <remarks>
    /// These are the ones those lookups' <c>When</c>s test rather than report, so
    /// none of them is where a miss of <paramref name="lookup"/> reports back.
    /// </remarks>
    public static IEnumerable<string> StagedCriteriaWhenUnresolved(
        ColumnDefinition column,
        Lookup lookup)
    {
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(lookup);

        // ReferenceEquals picks out this very lookup whatever its Transient flag. Another lookup
        // with equal contents still needs Transient to count. Names use alias_column, the spelling
        // DefaultNotFoundRows tests.
        return column.Lookups
            .Where(any => any.Transient || ReferenceEquals(any, lookup))
            .SelectMany(any => any.Criterias, (any, criteria) => any.TableAlias + "_" + criteria.Column);
    }

    /// <summary>Every value <paramref name="lookups"/> would leave behind unchanged.</summary>
    public static IReadOnlyList<string> AcceptedValues(IEnumerable<Lookup> lookups, string? columnDefault = null)
    {
        ArgumentNullException.ThrowIfNull(lookups);

        var values = new List<string>();
        // The column default goes in first, so it leads the result, because Distinct keeps
        // first-seen order.
        if (columnDefault is not null)
            values.Add(columnDefault);

        foreach (var lookup in lookups)
        {
            if (lookup.WhenNotFound is not { } whenNotFound)
                continue;

            values.AddRange(whenNotFound.IgnoreValues);
            if (AssignedValue(lookup, whenNotFound) is { } assigned)
                values.Add(assigned);
        }

        // The comparison is ordinal, so values that differ only in case are both kept.
        return [.. values.Distinct(StringComparer.Ordinal)];
    }

    /// <inheritdoc cref="AcceptedValues" />
    /// <remarks>
    /// Only the values held to form as a number. A string has no digits to compare a
    /// source's own value by, and its extra <c>'</c>s would carry the <c>OR</c> list
    /// into a later statement.
    /// </remarks>
    public static IReadOnlyList<string> AsNumbers(IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        var numbers = new List<string>();
        foreach (var value in values)
        {
            // NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding
            // whitespace, but no thousands separators. A value outside decimal's range is dropped
            // as well.
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var number))
            {
                // Reformatting gives one spelling per value. For example, " 1e3" becomes "1000",
                // and "2.50" stays "2.50" because decimal keeps its scale.
                numbers.Add(number.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        return numbers;
    }

    /// <summary>
    /// <paramref name="whenNotFound"/>'s assignment, held at <paramref name="lookup"/>'s type,
    /// or <see langword="null"/> when it does not assign one or would not hold to form.
    /// </summary>
    internal static string? AssignedValue(Lookup lookup, WhenNotFound whenNotFound)
    {
        // Trimming keeps surrounding whitespace from hiding the quotes tested below or failing the
        // number parse.
        var assign = whenNotFound.Assign?.Trim();
        if (string.IsNullOrEmpty(assign))
            return null;

        // When a Type is set, the text is kept whole, outer quotes included, with only doubled
        // quotes undone.
        if (!string.IsNullOrEmpty(lookup.Type))
            return assign.Replace("''", "'", StringComparison.Ordinal);

        // Without a Type, a quoted literal loses its outer quotes and its doubled ones, so
        // 'O''Brien' becomes O'Brien. The pattern needs at least two characters, so a lone ' falls
        // through.
        if (assign is ['\'', .., '\''] quoted)
            return quoted[1..^1].Replace("''", "'", StringComparison.Ordinal);

        // An unquoted value stands only if it parses as a number, and it is returned as written,
        // not reformatted.
        return decimal.TryParse(assign, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
            ? assign
            : null;
    }

    private static char At(string text, int index) => index < text.Length ? text[index] : '\0';

    /// <summary>
    /// Digits cannot start a name, so a number is copied one character at a time and never matched
    /// against a column.
    /// </summary>
    private static bool IsNameStart(char c) => char.IsLetter(c) || c is '_' or '#' or ':' or '@';

    private static bool IsNamePart(char c) => char.IsLetterOrDigit(c) || c is '_' or '#' or '$' or ':' or '@';

    /// <summary>
    /// The index just past the quoted run starting at <paramref name="start"/>, which doubles
    /// <paramref name="close"/> where it means the character itself.
    /// </summary>
    private static int EndOfQuoted(string text, int start, char close)
    {
        var index = start + 1;
        while (index < text.Length)
        {
            if (text[index] != close)
            {
                index++;
                continue;
            }

            // A doubled closer stands for the character itself, so [a]]b] is one run. An unclosed
            // run ends at the end of the text.
            if (At(text, index + 1) != close)
                return index + 1;

            index += 2;
        }

        return text.Length;
    }

    private static int EndOfLine(string text, int start)
    {
        // The newline itself is left for the caller to copy as ordinary text.
        var newLine = text.IndexOf('\n', start);
        return newLine < 0 ? text.Length : newLine;
    }

    private static int EndOfBlockComment(string text, int start)
    {
        var close = text.IndexOf("*/", start + 2, StringComparison.Ordinal);
        return close < 0 ? text.Length : close + 2;
    }

    /// <summary>
    /// Every name in <paramref name="when"/> among <paramref name="columns"/>, with
    /// <paramref name="qualify"/> applied to it in place.
    /// </summary>
    /// <remarks>
    /// Strings, comments, identifiers after a <c>.</c>, and words followed by <c>.</c> or <c>(</c>
    /// are left alone: a name bracketing another's scope, and a function.
    /// </remarks>
    public static string Qualify(string when, IEnumerable<string> columns, Func<string, string> qualify)
    {
        ArgumentNullException.ThrowIfNull(when);
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(qualify);

        // Matching ignores case, and qualify receives the column's declared spelling. Of two
        // columns that differ only in case, the first wins.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
            names.TryAdd(column, column);

        // The result is always parenthesised, so an OR in the condition cannot bind across what
        // the caller ANDs in front of it. For example, with column Code qualified to s.[Code],
        // code = 'code' AND t.Code > 1 gives (s.[Code] = 'code' AND t.Code > 1).
        var output = new StringBuilder("(");
        var index = 0;
        while (index < when.Length)
        {
            var character = when[index];

            if (character is '"' or '[')
            {
                var end = EndOfQuoted(when, index, character == '[' ? ']' : '"');
                // Math.Max keeps the range from running backwards when a lone opener ends the
                // text.
                var name = when[(index + 1)..Math.Max(index + 1, end - 1)];

                var after = end;
                while (after < when.Length && char.IsWhiteSpace(when[after]))
                    after++;

                // A name already bracketing another's scope is left to say what it says.
                var qualified = index > 0 && when[index - 1] == '.' || At(when, after) == '.';
                output.Append(!qualified && names.TryGetValue(name, out var column) ? qualify(column) : when[index..end]);
                index = end;
                continue;
            }

            // Single-quoted strings and comments are copied verbatim, so a column name inside them
            // is never qualified.
            if (character == '\'' || character == '-' && At(when, index + 1) == '-' || character == '/' && At(when, index + 1) == '*')
            {
                var end = character == '\''
                    ? EndOfQuoted(when, index, '\'')
                    : character == '-' ? EndOfLine(when, index) : EndOfBlockComment(when, index);
                output.Append(when, index, end - index);
                index = end;
                continue;
            }

            if (!IsNameStart(character))
            {
                output.Append(character);
                index++;
                continue;
            }

            var wordEnd = index;
            while (wordEnd < when.Length && IsNamePart(when[wordEnd]))
                wordEnd++;

            var word = when[index..wordEnd];
            // A `.` in front names another table's scope, and one behind one names a member
            // of it rather than a staged column; a name followed by `(` is a function.
            var dotBefore = index > 0 && when[index - 1] == '.';
            var afterWord = wordEnd;
            while (afterWord < when.Length && char.IsWhiteSpace(when[afterWord]))
                afterWord++;

            var dotAfter = At(when, afterWord) == '.';
            var isFunction = At(when, afterWord) == '(';
            // Any word that matches a column is qualified, including a keyword if some column
            // bears that name.
            output.Append(!dotBefore && !dotAfter && !isFunction && names.TryGetValue(word, out var wordColumn) ? qualify(wordColumn) : word);
            index = wordEnd;
        }

        return output.Append(')').ToString();
    }
}
