using System.Text;
using System.Text.RegularExpressions;

using EldeTia.Templates;
using EldeTia.Templates.Model;

namespace EldeTia.Client.Services;


/// <summary>
/// Detects <c>${Variable}</c> columns whose scripted value is a composite of literal text and one
/// or more source columns (e.g. <c>select firstname + ' ' + lastname as ${Username}</c>), and
/// recovers which source columns produced them and the values between the literal text.
/// </summary>
/// <remarks>
/// This type only parses; the caller decides whether the parts are recoverable from the value.
/// </remarks>
internal static class CompositeVariableParser
{
    /// <summary>
    /// Lazy match up to the first word "from", so only the first SELECT's column list is captured;
    /// a column or literal containing the word from ends it early.
    /// </summary>
    private static readonly Regex SelectClauseRegex = new(
        @"\bselect\b\s*(?:\bdistinct\b\s*)?(?<columns>.+?)\bfrom\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// The alias must be the last thing in the item, optionally quoted; the lazy expr stops at the
    /// last " as ${...}" that reaches the end.
    /// </summary>
    private static readonly Regex ProjectionRegex = new(
        @"^\s*(?<expr>.+?)\s+as\s+['""]?\$\{(?<var>[\w.]+)\}['""]?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>One piece of a composite: a source column, or a literal fragment between them.</summary>
    public sealed record CompositePart(string? Column, string Literal);

    /// <summary>A ${Variable} alias together with the parts of the expression it projects.</summary>
    public sealed record VariableProjection(string VariableKey, IReadOnlyList<CompositePart> Parts);

    /// <summary>
    /// Finds the projection aliased as <paramref name="variableKey"/> in the first SELECT clause of
    /// each dynamic query and splits <paramref name="sampleValue"/> into its column values.
    /// Returns null when the variable isn't projected, its expression can't be tokenized, or the
    /// value doesn't line up with the literal anchors.
    /// </summary>
    public static IReadOnlyList<CompositePart>? Parse(IEldeTiaTemplate? template, string variableKey, string sampleValue)
    {
        if (template?.DynamicQueries is not { Count: > 0 } queries)
        {
            return null;
        }

        if (string.IsNullOrEmpty(variableKey) || string.IsNullOrEmpty(sampleValue))
        {
            return null;
        }

        // Accepts either "${Name}" or bare "Name" and compares the bare form against the alias,
        // case-sensitively.
        var variableName = variableKey.StartsWith("${", StringComparison.Ordinal) && variableKey.EndsWith("}", StringComparison.Ordinal)
            ? variableKey[2..^1]
            : variableKey;

        foreach (var sql in queries)
        {
            Match selectMatch = SelectClauseRegex.Match(sql);
            if (!selectMatch.Success)
            {
                continue;
            }

            foreach (var expression in SplitTopLevelCommas(selectMatch.Groups["columns"].Value))
            {
                Match projection = ProjectionRegex.Match(expression);
                if (!projection.Success
                    || !string.Equals(projection.Groups["var"].Value, variableName, StringComparison.Ordinal))
                {
                    continue;
                }

                // The first matching alias decides the result; a later query projecting the same
                // variable is never consulted, even when this one fails.
                var parts = TokenizeExpression(projection.Groups["expr"].Value);
                if (parts is null)
                {
                    return null;
                }

                return AlignToValue(parts, sampleValue);
            }
        }

        return null;
    }

    /// <summary>
    /// True when <paramref name="columnName"/> (by its bare name) matches a column in any of the
    /// definition's tables that is marked <c>Transient</c> - a template-only helper that is not a
    /// real table column and must never be emitted as data.
    /// </summary>
    public static bool IsTransientColumn(IEldeTiaTemplate? template, string columnName) =>
        template is DataTemplate dataTemplate
        && !string.IsNullOrEmpty(columnName)
        && dataTemplate.Tables
            .SelectMany(t => t.Columns)
            .Any(c => string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase) && c.Transient == true);

    /// <summary>
    /// Every projection aliased as a ${Variable} in the first SELECT clause of each of the
    /// template's dynamic queries. Kept even when reading <c>"col" AS ${Variable}</c> leaves a
    /// leading/trailing quote on the name, so the caller can match it against its own ${Variable}
    /// inventory with the leading/trailing quote stripped.
    /// </summary>
    public static List<VariableProjection> GetAllProjections(IEldeTiaTemplate? template)
    {
        var projections = new List<VariableProjection>();
        if (template?.DynamicQueries is not { Count: > 0 } queries)
        {
            return projections;
        }

        foreach (var sql in queries)
        {
            Match selectMatch = SelectClauseRegex.Match(sql);
            if (!selectMatch.Success)
            {
                continue;
            }

            var columns = selectMatch.Groups["columns"].Value;
            // Split on top-level commas only (not those inside function calls or string literals).
            foreach (var expression in SplitTopLevelCommas(columns))
            {
                Match projection = ProjectionRegex.Match(expression);
                if (!projection.Success)
                {
                    continue;
                }

                var parts = TokenizeExpression(projection.Groups["expr"].Value);
                if (parts is not null)
                {
                    // The key is rebuilt in ${...} form so it matches the keys produced from
                    // filters in GetAllVariableColumnBindings.
                    projections.Add(new VariableProjection($"${{{projection.Groups["var"].Value}}}", parts));
                }
            }
        }

        return projections;
    }

    /// <summary>
    /// If the projection is just a single source column (no literal), yields that column name.
    /// </summary>
    public static bool IsSingleColumn(VariableProjection projection, out string column)
    {
        column = string.Empty;
        if (projection.Parts.Count != 1)
        {
            return false;
        }

        var only = projection.Parts[0].Column;
        if (string.IsNullOrEmpty(only))
        {
            return false;
        }

        column = only;
        return true;
    }

    /// <summary>
    /// Every single-column ${Variable} binding the script projects, followed by every filter whose
    /// value is a whole <c>${Variable}</c> (optionally single-quoted), paired with the filter's column.
    /// </summary>
    public static IEnumerable<(string VariableKey, string Column)> GetAllVariableColumnBindings(IEldeTiaTemplate? template)
    {
        if (template is null)
        {
            yield break;
        }

        foreach (var projection in GetAllProjections(template))
        {
            if (IsSingleColumn(projection, out var column))
            {
                yield return (projection.VariableKey, column);
            }
        }

        // A filter's variable is written verbatim as its value, so resolve it to the filter's column.
        if (template is DataTemplate dataTemplate)
        {
            foreach (var table in dataTemplate.Tables)
            {
                foreach (var filter in table.Filters)
                {
                    if (filter is FilterValue fv
                        && !string.IsNullOrEmpty(fv.Column)
                        && (fv.Value is { } rawValue)
                        && !string.IsNullOrEmpty(rawValue))
                    {
                        // Strips spaces and single quotes in either order, so " '${Id}' " becomes
                        // "${Id}".
                        var raw = rawValue.Trim().Trim('\'').Trim();
                        // Four characters is the shortest form with a name, "${x}"; "${}" is
                        // rejected.
                        if (raw.Length >= 4 && raw[0] == '$' && raw[1] == '{' && raw[^1] == '}')
                        {
                            yield return (raw, fv.Column);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every database column that any ${Variable} binding from
    /// <see cref="GetAllVariableColumnBindings"/> maps to.
    /// </summary>
    public static HashSet<string> GetVariableBackedColumns(IEldeTiaTemplate? template)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, column) in GetAllVariableColumnBindings(template))
        {
            columns.Add(column);
        }

        return columns;
    }

    // ---------- tokenizer (quote + paren aware) ----------

    private static List<string> SplitTopLevelCommas(string columns)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var depth = 0;
        var inString = false;

        for (var i = 0; i < columns.Length; i++)
        {
            var c = columns[i];
            if (c == '\'')
            {
                // Doubled '' inside a string is an escaped quote, not a terminator.
                if (inString && i + 1 < columns.Length && columns[i + 1] == '\'')
                {
                    current.Append("''");
                    i++;
                    continue;
                }

                inString = !inString;
                // A lone quote toggles string state, so commas and parentheses inside a literal
                // such as ', ' never split or change depth.
                current.Append(c);
                continue;
            }

            if (!inString)
            {
                if (c == '(')
                {
                    depth++;
                    current.Append(c);
                    continue;
                }

                if (c == ')')
                {
                    // Depth is not clamped, so an unmatched ')' drives it negative and no later
                    // comma at that point splits an item.
                    depth--;
                    current.Append(c);
                    continue;
                }

                // Only commas at depth zero separate select items; in coalesce(a, b) as ${X} the
                // comma stays inside the item.
                if (depth == 0 && c == ',')
                {
                    result.Add(current.ToString());
                    current.Clear();
                    continue;
                }
            }

            current.Append(c);
        }

        if (current.Length > 0)
        {
            result.Add(current.ToString());
        }

        return result;
    }

    /// <summary>
    /// Splits a projection expression on <c>+</c> (with <c>||</c> lowered to <c>+</c> first),
    /// respecting string literals, and tokenizes each terminal into a <see cref="CompositePart"/>.
    /// </summary>
    private static List<CompositePart>? TokenizeExpression(string expr)
    {
        // Lowering || first lets Oracle-style a || '-' || b split the same way as a + '-' + b; a
        // || inside a literal is also rewritten.
        var terminals = SplitOnPlus(expr.Replace("||", "+"));
        if (terminals.Count == 0)
        {
            return null;
        }

        var parts = new List<CompositePart>();
        foreach (var raw in terminals)
        {
            var term = raw.Trim();
            // An empty terminal comes from a leading, trailing or doubled '+', which is not a
            // column-and-literal chain.
            if (term.Length == 0)
            {
                return null;
            }

            if (term.Length >= 2 && term[0] == '\'' && term[^1] == '\'')
            {
                // The expression is SQL text, so doubled quotes inside the literal are unescaped
                // to match what the value holds.
                var literal = term[1..^1].Replace("''", "'");
                parts.Add(new CompositePart(Column: null, Literal: literal));
                continue;
            }

            if (IsSimpleIdentifier(term))
            {
                // The first trim removes outer quoting such as "g"."name"; the second handles the
                // part after the dot, e.g. "g"."name" -> "name" -> name.
                var name = term.Trim('"', '[', ']', '`');
                // Strip a table qualifier (e.g. "g.access_level" -> "access_level").
                var dot = name.LastIndexOf('.');
                // A trailing dot is left alone rather than producing an empty name.
                if (dot >= 0 && dot < name.Length - 1)
                {
                    name = name[(dot + 1)..];
                }

                name = name.Trim('"', '[', ']', '`');
                parts.Add(new CompositePart(Column: name, Literal: string.Empty));
                continue;
            }

            // Functions / expressions beyond plain identifiers - bail rather than guess.
            return null;
        }

        return parts;
    }

    private static List<string> SplitOnPlus(string expr)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var inString = false;
        for (var i = 0; i < expr.Length; i++)
        {
            var c = expr[i];
            if (c == '\'')
            {
                if (inString && i + 1 < expr.Length && expr[i + 1] == '\'')
                {
                    current.Append("''");
                    i++;
                    continue;
                }

                inString = !inString;
                current.Append(c);
                continue;
            }

            if (c == '+' && !inString)
            {
                result.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        if (current.Length > 0)
        {
            result.Add(current.ToString());
        }

        return result;
    }

    private static bool IsSimpleIdentifier(string s)
    {
        if (s.Length == 0)
        {
            return false;
        }

        foreach (var c in s)
        {
            // Allow qualified/quoted identifiers: letters, digits, underscore, dot, quotes.
            if (!char.IsLetterOrDigit(c) && c is not ('_' or '.' or '"' or '[' or ']' or '`'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Walks <paramref name="sampleValue"/> against the typed parts to carve out the column substrings.
    /// Returns null when a literal anchor can't be located (so partial matching is never guessed).
    /// </summary>
    private static IReadOnlyList<CompositePart>? AlignToValue(List<CompositePart> parts, string sampleValue)
    {
        // Normalize to alternating segments and columns: column[0] seg0 column[1] seg1 ...
        // Segments may be empty when columns touch with no separator, e.g. access_level + validated.
        var columnNames = new List<string>();
        var segments = new List<string>();
        // Tracks whether the last item was a column, so two columns in a row get an empty segment
        // between them and a leading literal is rejected.
        var pendingColumn = false;

        foreach (var part in parts)
        {
            if (part.Column is not null)
            {
                if (pendingColumn)
                {
                    segments.Add(string.Empty);
                }

                columnNames.Add(part.Column);
                pendingColumn = true;
            }
            else
            {
                if (!pendingColumn)
                {
                    // A literal before any column, or two literals in a row, cannot be aligned, so
                    // the whole parse gives up.
                    return null;
                }

                segments.Add(part.Literal);
                pendingColumn = false;
            }
        }

        if (columnNames.Count == 0)
        {
            return null;
        }

        var parsed = new List<CompositePart>(columnNames.Count);
        var cursor = 0;
        for (var i = 0; i < columnNames.Count; i++)
        {
            string columnValue;
            // The last column takes the rest of the value up to any trailing literal, which must
            // end the value.
            if (i == columnNames.Count - 1)
            {
                var suffix = segments.Count > i ? segments[i] : string.Empty;
                if (!sampleValue.EndsWith(suffix, StringComparison.Ordinal) || sampleValue.Length - suffix.Length < cursor)
                {
                    return null;
                }

                columnValue = sampleValue[cursor..(sampleValue.Length - suffix.Length)];
            }
            else
            {
                var anchor = segments[i];
                if (anchor.Length == 0)
                {
                    // Two adjacent columns leave no anchor to split on, e.g. access_level +
                    // validated with value "3true"; guessing a split is refused.
                    return null;
                }

                // Searches forward from the cursor and takes the first occurrence, so for first +
                // ' ' + last with "Ann Marie Lee" first gets "Ann" and last gets "Marie Lee".
                var found = sampleValue.IndexOf(anchor, cursor, StringComparison.Ordinal);
                if (found < 0)
                {
                    return null;
                }

                columnValue = sampleValue[cursor..found];
                cursor = found + anchor.Length;
            }

            parsed.Add(new CompositePart(columnNames[i], columnValue));
        }

        return parsed;
    }
}
