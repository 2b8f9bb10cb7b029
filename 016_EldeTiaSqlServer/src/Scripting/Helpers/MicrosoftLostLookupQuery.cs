using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using System.Globalization;
using System.Text;

namespace EldeTia.SqlServer.Scripting.Helpers;

// Returns the distinct unresolved lookup-backed values of the checked columns,
// each with its row count, ordered by column. Unresolved values are those whose lookup target row
// does not exist.
public static class MicrosoftLostLookupQuery
{
    // Distinct values per column, at most five.
    // c = column(int), v = value(string), n = rows(bigint), d = distinct values in the column, > limit when truncated.
    // columns.Count > 0.
    public static string TableQuery(TableDefinition tableDef, ISqlComponent component, IReadOnlyList<ColumnDefinition> columns)
    {
        ArgumentNullException.ThrowIfNull(tableDef);
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(columns);

        // An empty list would leave "SELECT " with no select list.
        if (columns.Count == 0)
            throw new ArgumentException("No column to check.", nameof(columns));

        // The values of the unresolved checked columns stacked as (column, value) pairs.
        StringBuilder builder = new("SELECT ");
        // The values must share one type and collation to be stacked into [u]. Otherwise columns
        // with different collations would raise a collation conflict.
        builder.AppendJoin(", ", columns.Select((column, index) => $"CASE WHEN {Unresolved(tableDef, column)} THEN {AsText(tableDef, column)} COLLATE DATABASE_DEFAULT END AS [v{Position(index)}]"));
        MicrosoftQueryHelper.AppendSource(builder, tableDef, false);
        MicrosoftQueryHelper.ApplyVariables(builder, component);
        // A resolved value becomes NULL through the CASE and is then dropped by the IS NOT NULL
        // filter.
        string pairs = string.Join(", ", columns.Select((_, index) => $"({Position(index)}, [q].[v{Position(index)}])"));

        // n is the column's total unresolved row count, summed over all its values. d is counted
        // before the r <= 5 filter, so d > 5 means values were cut. The five kept are the lowest
        // in [v] order.
        return "SELECT [k].[c], [k].[v], [k].[n], [k].[d] FROM (" +
            "SELECT [g].[c], [g].[v], SUM([g].[n]) OVER (PARTITION BY [g].[c]) AS [n], COUNT(*) OVER (PARTITION BY [g].[c]) AS [d], ROW_NUMBER() OVER (PARTITION BY [g].[c] ORDER BY [g].[v]) AS [r] FROM (" +
            $"SELECT [u].[c], [u].[v], COUNT_BIG(*) AS [n] FROM ({builder}) AS [q] " +
            $"CROSS APPLY (VALUES {pairs}) AS [u]([c], [v]) WHERE [u].[v] IS NOT NULL GROUP BY [u].[c], [u].[v]) AS [g]) AS [k] WHERE [k].[r] <= {5.ToString(CultureInfo.InvariantCulture)} ORDER BY [k].[c], [k].[r]";
    }

    // The ordinal position of a column tag.
    private static string Position(int index)
        => index.ToString(CultureInfo.InvariantCulture);

    // The SQL expression for the qualified table's alias.column.
    private static string Qualified(TableDefinition tableDef, ColumnDefinition column)
        => $"[{tableDef.Alias}].[{column.Name}]";

    // The SQL expression rendering the qualified table's column as text.
    private static string AsText(TableDefinition tableDef, ColumnDefinition column)
    {
        string qualified = Qualified(tableDef, column);
        return "CONVERT(NVARCHAR(4000), " + (MicrosoftGeneralScript.ReadAsText(column.DataType, qualified) ?? qualified) + ")";
    }

    // The SQL predicate selecting a column's lost lookup-backed values: the value is not NULL and every
    // declared lookup of the column failed. Non-numeric columns also require a non-blank value. A value
    // matching the column's AssignedValue is an intentional assignment and is not lost.
    private static string Unresolved(TableDefinition tableDef, ColumnDefinition column)
    {
        string qualified = Qualified(tableDef, column);
        StringBuilder predicate = new StringBuilder(qualified).Append(" IS NOT NULL");
        // Each declared lookup must have failed.
        foreach (Lookup lookup in LostLookupRule.Lookups(column))
            predicate.Append(" AND [").Append(lookup.TableAlias).Append("].[").Append(lookup.Column).Append("] IS NULL");

        bool numericType = MicrosoftGeneralScript.IsNumericType(column);
        string asText = AsText(tableDef, column);
        // SQL Server ignores trailing spaces when comparing, so all-space values also count as
        // blank.
        if (!numericType)
            predicate.Append(" AND ").Append(asText).Append(" <> N''");

        // An intentional AssignedValue matching the observed value is excluded.
        string? assigned = LostLookupRule.Fate(column).AssignedValue;
        if (assigned is not null)
        {
            // SQL Server renders a uniqueidentifier as uppercase text, so a lowercase
            // AssignedValue would never match.
            string value = SqlServerDataTypeHelper.IsGuidType(column.DataType) ? assigned.ToUpperInvariant() : assigned;
            if (!numericType)
            {
                // Single quotes are doubled inside the literal, so O'Hara becomes N'O''Hara'.
                predicate.Append(" AND ").Append(asText).Append(" <> N'").Append(value.Replace("'", "''", StringComparison.Ordinal)).Append('\'');
            }
            else if (LookupCondition.AsNumbers([assigned]) is { Count: 1 } numbers && numbers[0] is { } number)
            {
                predicate.Append(" AND ").Append(qualified).Append(" <> ").Append(number);
            }
        }

        return predicate.ToString();
    }
}
