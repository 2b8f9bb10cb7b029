using System.Globalization;
using System.Text;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;

namespace EldeTia.Oracle.Scripting.Helpers;

/// <summary>
/// Oracle query helpers for the lost-lookup report.
///
/// <para>
/// The unresolved rows are materialised once. Each column then contributes at
/// most five distinct normalised values, together with the total count of its
/// unresolved rows and the number of its distinct unresolved values.
/// </para>
/// </summary>
public static class OracleLostLookupQuery
{
    /// <summary>
    /// Quoted, so the WITH clause and every UNION ALL branch refer to the same exact name.
    /// </summary>
    private const string Rows = "\"ELDETIA_LOST_LOOKUP_ROWS\"";

    /// <summary>
    /// Builds the whole report-source query for a table: one pass produces
    /// every column's unresolved count, with the value normalised as text, and
    /// a sample of its distinct values. An explicit assigned value on a
    /// non-numeric column is compared as its normalised, quote-escaped text
    /// constant; a numeric one is compared as a literal number, and one that
    /// cannot be converted is dropped.
    /// </summary>
    /// <param name="tableDef">Table whose columns are indexed.</param>
    /// <param name="component">Component whose enabled variables are applied.</param>
    /// <param name="columns">Indexable columns to count, in order.</param>
    /// <returns>The complete SELECT statement with a WITH clause.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="tableDef" />, <paramref name="component" /> or <paramref name="columns" /> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException"><paramref name="columns" /> is empty.</exception>
    public static string TableQuery(
        TableDefinition tableDef,
        ISqlComponent component,
        IReadOnlyList<ColumnDefinition> columns)
    {
        ArgumentNullException.ThrowIfNull(tableDef);
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(columns);
        // With no columns, both the select list and the UNION ALL would be empty.
        if (columns.Count == 0)
        {
            throw new ArgumentException("No column to check.", nameof(columns));
        }

        // Materialise the unresolved rows once, with every value as normalised
        // text and the variables applied at the source.
        StringBuilder rows = new StringBuilder("SELECT ");
        // A value is kept only on unresolved rows and is otherwise NULL, so the IS NOT NULL filter
        // below counts only unresolved rows.
        rows.AppendJoin(
            ", ",
            columns.Select(
                (column, index) =>
                    $"CASE WHEN {Unresolved(tableDef, column)} THEN {AsText(tableDef, column)} END AS \"V{Position(index)}\""));
        OracleQueryHelper.AppendSource(rows, tableDef, false);
        OracleQueryHelper.ApplyVariables(rows, component);

        // Then reduce each column to its distinct values and the COUNT(*) of
        // every one, keeping at most five values per column.
        string values = string.Join(
            " UNION ALL ",
            columns.Select(
                (_, index) =>
                $"SELECT {Position(index)} AS \"C\", \"V{Position(index)}\" AS \"V\", "
                    + $"COUNT(*) AS \"K\" FROM {Rows} WHERE \"V{Position(index)}\" IS NOT NULL GROUP BY \"V{Position(index)}\""));

        // Window functions run before the R filter, so N and D cover every value. For example, 7
        // distinct values over 30 rows give N=30 and D=7, but only the first five values by text
        // order are returned.
        return
            $"WITH {Rows} AS ({rows}) SELECT \"C\", \"V\", \"N\", \"D\" FROM (SELECT \"C\", \"V\", "
            + $"SUM(\"K\") OVER (PARTITION BY \"C\") AS \"N\", COUNT(*) OVER (PARTITION BY \"C\") AS \"D\", "
            + $"ROW_NUMBER() OVER (PARTITION BY \"C\" ORDER BY \"V\") AS \"R\" FROM ({values})) WHERE \"R\" <= "
            + $"{5.ToString(CultureInfo.InvariantCulture)} ORDER BY \"C\", \"R\"";
    }

    /// <summary>
    /// Invariant culture keeps the column numbers and aliases culture-independent in the SQL.
    /// </summary>
    private static string Position(int index) => index.ToString(CultureInfo.InvariantCulture);

    private static string Qualified(TableDefinition tableDef, ColumnDefinition column)
        => $"\"{tableDef.Alias}\".\"{column.Name}\"";

    private static string AsText(TableDefinition tableDef, ColumnDefinition column)
    {
        var text = OracleBaseDataScript.AsText(column, Qualified(tableDef, column));
        // TO_CHAR makes every V column text, so the UNION ALL branches share one type and ORDER BY
        // "V" compares text.
        return "TO_CHAR(" + text.expression + ")";
    }

    private static string Unresolved(TableDefinition tableDef, ColumnDefinition column)
    {
        string q = Qualified(tableDef, column);
        // A NULL column value never counts as unresolved.
        StringBuilder sb = new StringBuilder(q).Append(" IS NOT NULL");
        foreach (Lookup lookup in LostLookupRule.Lookups(column))
        {
            // A row is unresolved only when every lookup's joined column is NULL.
            sb.Append(" AND \"").Append(lookup.TableAlias).Append("\".\"").Append(lookup.Column).Append("\" IS NULL");
        }

        string? assigned = LostLookupRule.Fate(column).AssignedValue;
        // An empty assigned value is treated as none, so it excludes nothing.
        if (assigned != null && assigned.Length > 0)
        {
            (string text, bool upper) = OracleBaseDataScript.AsText(column, q);
            if (!OracleGeneralScript.IsNumericType(column))
            {
                // For a non-numeric it is a text constant, folded to match the
                // fold above and escaped for its quoting.
                string rendered = upper ? assigned.ToUpperInvariant() : assigned;
                sb.Append(" AND ")
                    .Append(text)
                    .Append(" <> '")
                    .Append(rendered.Replace("'", "''", StringComparison.Ordinal))
                    .Append('\'');
            }
            else
            {
                // A numeric's assigned value is compared as a literal number;
                // one that does not convert to a single number is dropped.
                IReadOnlyList<string>? numbers = LookupCondition.AsNumbers([assigned]);
                // The condition is added only when the value converts to exactly one number.
                if (numbers != null && numbers.Count == 1 && numbers[0] is string literal)
                {
                    sb.Append(" AND ").Append(text).Append(" <> ").Append(literal);
                }
            }
        }

        return sb.ToString();
    }
}
