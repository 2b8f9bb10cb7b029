using System.Text;

using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.Templates.Services;

// The guard (When) a lookup takes. It is held as the bare XML attribute value and its columns are unqualified names.

// Qualify rewrites the table's own columns in it through a caller's qualifier; ProblemWith and ProblemsIn report guards that cannot be used.

public static class LookupCondition
{
    // Each column of the table, bare or as a quoted identifier, is rewritten through qualify, and every other name is left alone.

    // String literals and comments are copied unchanged, so a name inside them is never taken for a column.

    // Whitespace and commas are copied through unchanged so the statement stays readable and the line is not reflowed.
    public static string Qualify(string when, IEnumerable<string> columns, Func<string, string> qualify)
    {
        ArgumentNullException.ThrowIfNull(when);
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(qualify);

        // The table's own columns, by their unqualified name, matched without regard to case as SQL matches.
        // TryAdd so that a duplicated column name cannot throw; the first one wins.
        
        Dictionary<string, string> byName = new(StringComparer.OrdinalIgnoreCase);
        foreach (string name in columns)
        {
            byName.TryAdd(name, name);
        }

        // Wrapped in parentheses so an OR inside the guard cannot bind with the statement around
        // it.
        StringBuilder output = new("(");

        int at = 0;
        while (at < when.Length)
        {
            char c = when[at];

            if (c is '"' or '[')
            {
                int close = EndOfQuoted(when, at, c is '[' ? ']' : '"');
                // The text between the delimiters, e.g. "[Id]" gives "Id". Math.Max keeps the
                // length at zero when the opener is the last character.
                string quoted = when.Substring(at + 1, Math.Max(at + 1, close - 1) - (at + 1));
                int next = close;
                while (next < when.Length && char.IsWhiteSpace(when[next]))
                {
                    next++;
                }
                // && binds before ||. A quoted name is left as written when a '.' sits just before
                // it, or after it past whitespace.
                bool qualified = at > 0 && when[at - 1] == '.' || At(when, next) == '.';

                if (!qualified && byName.TryGetValue(quoted, out string column))
                {
                    output.Append(qualify(column));
                }
                else
                {
                    output.Append(when, at, close - at);
                }
                at = close;
                continue;
            }

            // end stays at `at` when nothing opens here. Otherwise a string literal or comment is
            // copied whole.
            int end = c is '\'' ? EndOfQuoted(when, at, '\'')
                    : c == '-' && At(when, at + 1) == '-' ? EndOfLine(when, at)
                    : c == '/' && At(when, at + 1) == '*' ? EndOfBlockComment(when, at)
                    : at;
            if (end > at)
            {
                output.Append(when, at, end - at);
                at = end;
                continue;
            }

            if (!IsNameStart(c))
            {
                output.Append(c);
                at++;
                continue;
            }

            end = at;
            // A leading @ or # stays part of the name, so @Id or #Id is never matched to a column
            // Id.
            while (end < when.Length && IsNamePart(when[end]))
            {
                end++;
            }
            string name = when.Substring(at, end - at);

            // A name already qualified (after a '.'), itself qualifying another (before a '.'), or called as a function is left as written.
            bool cut = at > 0 && when[at - 1] == '.';
            // Whitespace is skipped, so "COALESCE (" still counts as a call and "t ." as
            // qualifying.
            int after = end;
            while (after < when.Length && char.IsWhiteSpace(when[after]))
            {
                after++;
            }
            bool dotted = At(when, after) == '.';
            bool called = At(when, after) == '(';

            // qualify gets the name as the columns list spells it: a guard "status" against column
            // "Status" passes "Status".
            output.Append(!cut && !dotted && !called && byName.TryGetValue(name, out string real)
                ? qualify(real)
                : name);
            at = end;
        }

        return output.Append(')').ToString();
    }

    // The reason a guard cannot be used, or null when nothing is known against it.

    // A comment outside quotes would take the rest of the statement the guard is written into with it.

    public static string ProblemWith(string when)
    {
        ArgumentNullException.ThrowIfNull(when);

        for (int at = 0; at < when.Length; at++)
        {
            char c = when[at];

            if (c is '"' or '\'' or '[')
            {
                // EndOfQuoted returns the index after the closer, and the minus one lets the
                // loop's increment land there. An unclosed quote hides the rest of the guard from
                // this check.
                at = EndOfQuoted(when, at, c is '[' ? ']' : c) - 1;
                continue;
            }
            if (c == '-' && At(when, at + 1) == '-' || c == '/' && At(when, at + 1) == '*')
            {
                return "When=\"" + when + "\" holds a comment, which would take the rest of the statement with it";
            }
        }

        return null;
    }
    
    // An XmlColumnXpath cannot hold a When, so a lookup on it with one is reported, as is any guard that cannot be used.
    public static IEnumerable<string> ProblemsIn(DataTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        foreach (Table table in template.Tables)
        {
            foreach (Column column in table.Columns)
            {
                // A whitespace-only When counts as no guard. One lookup can yield both reports.
                foreach (Lookup lookup in column.Lookups.Where(l => !string.IsNullOrWhiteSpace(l.When)))
                {
                    if (ProblemWith(lookup.When) is string error)
                    {
                        yield return $"Column '{column.Name}' of table '{table.TableName}': {error}";
                    }

                    // A Transient column is written as NULL on every row, which a guarded lookup cannot allow.
                    if (column.Transient.GetValueOrDefault())
                    {
                        yield return $"Column '{column.Name}' of table '{table.TableName}' is Transient=\"true\", which writes it as NULL on every row, " +
                                     $"and its lookup has a When, whose other rows must keep their value. Remove Transient.";
                    }
                }

                if (column.XmlColumn is not { } xmlColumn)
                {
                    continue;
                }

                foreach (string problem in xmlColumn.Xpaths.SelectMany(xpath => XpathProblems(table, xpath)))
                {
                    yield return problem;
                }
            }
        }
    }

    private static IEnumerable<string> XpathProblems(Table table, XmlColumnXpath xpath)
    {
        foreach (Lookup lookup in xpath.Lookups.Where(l => !string.IsNullOrWhiteSpace(l.When)))
        {
            yield return $"Lookup table '{lookup.Table}' on XML path '{xpath.Select}' of table '{table.TableName}' has When, " +
                         $"which only a column's own lookup can have.";
        }

        // Nested paths are walked to any depth, each reported against the same table.
        foreach (string problem in xpath.Xpaths.SelectMany(nested => XpathProblems(table, nested)))
        {
            yield return problem;
        }
    }

    // The reason a guard cannot take against this table, or null when it takes or the lookup has no guard.

    // Reports a column the guard names that the deployment script does not stage, being Transient or not included.
    public static string ProblemWith(TableDefinition table, Lookup lookup)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(lookup);

        if (string.IsNullOrWhiteSpace(lookup.When))
        {
            return null;
        }

        List<string> named = [];
        // Qualify runs only to collect, in declared spelling, each column the guard names. Its
        // output is discarded.
        Qualify(lookup.When, table.ColumnDefinitions.Select(c => c.Name), column =>
        {
            named.Add(column);
            return column;
        });

        foreach (string column in named)
        {
            // A named column with no definition is passed over. Only the first unstaged column is
            // reported.
            if (table.GetColumnDefinition(column) is { } definition && (definition.Transient || !definition.Include))
            {
                return $"When=\"{lookup.When}\" on table '{table.Name}' names '{column}', which its deployment script does not stage. " +
                       "Set Transient=\"false\" on it, or test another column.";
            }
        }

        return null;
    }

    private static char At(string text, int index)
    {
        // '\0' past the end matches none of the characters tested, so lookahead needs no bounds
        // check.
        return index < text.Length ? text[index] : '\0';
    }

    private static bool IsNameStart(char c)
    {
        // Digits cannot start a name, so a number is copied character by character rather than
        // looked up.
        return char.IsLetter(c) || c == '_' || c is '@' or '#' or ':';
    }

    private static bool IsNamePart(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_' || c is '@' or '#' or '$' or ':';
    }

    // The character after a quoted stretch opened at start, counting a doubled closer as written inside rather than the close.
    private static int EndOfQuoted(string text, int start, char close)
    {
        int at = start + 1;
        while (at < text.Length)
        {
            if (text[at] != close)
            {
                at++;
                continue;
            }
            if (At(text, at + 1) != close)
            {
                return at + 1;
            }
            // A doubled closer is content. In 'it''s' the scan steps over both quotes and ends
            // after the last one.
            at += 2;
        }
        return text.Length;
    }

    // The line end a `--` comment runs to, or length when the statement ends without one.
    // Read to the end rather than left bare, so a comment's text is copied and never has a name in it treated as a column.
    private static int EndOfLine(string text, int start)
    {
        // The newline itself is left for the caller to copy as an ordinary character.
        int newline = text.IndexOf('\n', start);
        return newline < 0 ? text.Length : newline;
    }

    // The character after a `/* ... */` comment's close, or length when it is never closed.
    private static int EndOfBlockComment(string text, int start)
    {
        int close = text.IndexOf("*/", start + 2, StringComparison.Ordinal);
        return close < 0 ? text.Length : close + 2;
    }
}
