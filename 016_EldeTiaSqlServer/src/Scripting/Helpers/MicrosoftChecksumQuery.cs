using System.Data;
using System.Globalization;
using System.Text;
using EldeTia.Database.Helper;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;

namespace EldeTia.SqlServer.Scripting.Helpers;

/// <summary>
/// Builds Microsoft-specific queries that return one row per selected table:
/// <code>[c] = component index, [t] = table id, [n] = row count, [s] = checksum</code>.
/// Each row is serialized to text and hashed by SQL Server.
/// </summary>
public static class MicrosoftChecksumQuery
{
    /// <summary>Maximum tables included in one combined query.</summary>
    public const int BatchSize = 25;
    /// <summary>
    /// Each CONCAT call gets at most this many columns, which keeps each call's argument count
    /// bounded.
    /// </summary>
    private const int ColumnsPerConcat = 100;
    /// <summary>
    /// Rows are split into INSERT statements of at most this many VALUES tuples each; 2500 rows
    /// become three statements.
    /// </summary>
    private const int RowsPerInsert = 1000;
    /// <summary>
    /// Extra nullable INT column on every temp table; inserted rows always get NULL there and it is
    /// never hashed.
    /// </summary>
    private const string RowColumn = "[__eldetia_row]";

    /// <summary>
    /// Types excluded here cannot be cast to text by Render.
    /// </summary>
    public static bool IsHashable(string dataType) => dataType.ToLowerInvariant() is not
        ("geography" or "geometry" or "cursor" or "table" or "sql_variant");

    /// <summary>
    /// A query that summarizes one table over the given columns. Its result columns match the
    /// combined query: <c>[c]</c> is <paramref name="componentIndex"/>, <c>[t]</c> is the table id.
    /// </summary>
    public static string ComponentTableQuery(
        TableDefinition tableDef,
        ISqlComponent component,
        int componentIndex,
        IReadOnlyList<ChecksumColumn> columns)
    {
        ArgumentNullException.ThrowIfNull(tableDef);
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(columns);
        var data = MicrosoftQueryHelper.GetTableDataQuery(tableDef, component, false, false);
        return
            $"SELECT {componentIndex} AS [c], {tableDef.RequireTable.Id} AS [t], COUNT_BIG(*) AS [n], " +
            $"SUM({RowHash(columns)}) AS [s] FROM ({data}) AS [q]";
    }

    /// <summary>
    /// Builds a checksum query over given rows: for each table a temporary table typed
    /// like the source table's columns is created and filled with the rows, then hashed
    /// and dropped again. <paramref name="tables"/> supplies the table, the comparison
    /// columns, and the rows.
    /// </summary>
    public static string DocumentQuery(
        ISqlComponent component,
        IReadOnlyList<(TableDefinition Table, IReadOnlyList<ChecksumColumn> Columns, IReadOnlyList<object?[]> Rows)> tables)
    {
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(tables);
        // No tables gives an empty script rather than an empty UNION ALL.
        if (tables.Count == 0)
            return string.Empty;

        var sql = new StringBuilder();
        var queries = new List<string>();
        for (var index = 0; index < tables.Count; index++)
        {
            var entry = tables[index];
            var table = TempTable(index);
            var data = MicrosoftQueryHelper.GetTableDataQuery(entry.Table, component, false, false);
            var create = string.Join(", ", entry.Columns.Select(c => $"{Selected(c.Name)}")
                .Append($"CAST(NULL AS INT) AS {RowColumn}"));
            // Dropping first lets the script run again on a session where an earlier temp table
            // was left behind.
            sql.Append("DROP TABLE IF EXISTS ").Append(table).AppendLine(";");
            // SELECT INTO with WHERE 1 = 0 copies the source column types without copying rows;
            // the UNION ALL with itself makes the new columns come out without the source's
            // IDENTITY property, so explicit values can be inserted.
            sql.Append($"SELECT {create} INTO {table} FROM ({data}) AS [q] WHERE 1 = 0")
                .AppendLine().Append($"UNION ALL SELECT {create} FROM ({data}) AS [q] WHERE 1 = 0")
                .AppendLine(";");
            var names = string.Join(", ", entry.Columns.Select(c => Quoted(c.Name)).Append(RowColumn));
            foreach (var rows in entry.Rows.Chunk(RowsPerInsert))
            {
                sql.Append("INSERT INTO ").Append(table).Append(" (").Append(names).Append(") VALUES ");
                // Each row's values must line up with entry.Columns in order; the trailing NULL
                // fills the row column.
                sql.AppendJoin(", ", rows.Select(row => "(" + string.Join(", ", row.Select(Literal).Append("NULL")) + ")"));
                sql.AppendLine(";");
            }
            queries.Add($"SELECT {entry.Table.RequireTable.Id} AS [t], COUNT_BIG(*) AS [n], SUM({RowHash(entry.Columns)}) AS [s] FROM {table} AS [q]");
        }
        // Results come out with [t], [n], [s] only, without the [c] column used by
        // ComponentTableQuery.
        sql.AppendLine(Batch(queries) + ";");
        // The temp tables are dropped after the summary query has read them.
        for (var index = 0; index < tables.Count; index++)
            sql.Append("DROP TABLE IF EXISTS ").Append(TempTable(index)).AppendLine(";");
        return sql.ToString();
    }

    private static string TempTable(int index) => $"#eldetia_checksum_{index}";
    private static string Quoted(string name) => "[" + name.Replace("]", "]]") + "]";
    /// <summary>
    /// Renders a value as a T-SQL literal for INSERT; strings double embedded quotes, bytes become
    /// hex such as 0x0A1B.
    /// </summary>
    internal static string Literal(object? value) => value switch
    {
        null or DBNull => "NULL",
        string text => "N'" + text.Replace("'", "''") + "'",
        bool flag => flag ? "1" : "0",
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        DateTime time => "CAST('" + time.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "' AS DATETIME2(7))",
        DateTimeOffset time => "'" + time.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture) + "'",
        TimeSpan span => "'" + span.ToString("hh\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture) + "'",
        Guid guid => $"'{guid:D}'",
        double number => FloatLiteral(number.ToString("R", CultureInfo.InvariantCulture)),
        float number => FloatLiteral(number.ToString("R", CultureInfo.InvariantCulture)),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => "N'" + (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Replace("'", "''") + "'"
    };
    /// <summary>
    /// Appending E0 keeps the literal a float: 1.5 becomes 1.5E0 instead of a decimal literal.
    /// </summary>
    private static string FloatLiteral(string text) => text.Contains('E', StringComparison.OrdinalIgnoreCase) ? text : text + "E0";


    /// <summary>
    /// Combines table queries with <c>UNION ALL</c>. The caller is responsible for
    /// keeping each returned batch within <see cref="BatchSize"/> queries.
    /// </summary>
    public static string Batch(IEnumerable<string> queries)
    {
        ArgumentNullException.ThrowIfNull(queries);
        return string.Join(
            Environment.NewLine + "UNION ALL" + Environment.NewLine,
            queries);
    }

    // The row's text is hashed with SHA-256; the first 8 bytes are read as BIGINT and widened
    // to DECIMAL(38, 0) so that summing the row hashes of a table does not overflow.
    private static string RowHash(IReadOnlyList<ChecksumColumn> columns)
    {
        var text = RowText(columns);
        return
            "CAST(CAST(SUBSTRING(HASHBYTES('SHA2_256', " + text + "), 1, 8) AS BIGINT) AS DECIMAL(38, 0))";
    }

    // The serialized form of a row: each column's text preceded by NCHAR(31), NULL as NCHAR(1).
    private static string RowTextSeparatorNote => string.Empty;

    internal static string RowText(IReadOnlyList<ChecksumColumn> columns)
    {
        // No columns hash the empty string, so every row of the table gets the same hash.
        if (columns.Count == 0)
            return "N''";

        // One CONCAT per 100 columns, joined by an outer CONCAT.
        var fragments = new List<string>();
        foreach (var chunk in columns.Chunk(ColumnsPerConcat))
        {
            var call = new StringBuilder("CONCAT(N''");
            foreach (var column in chunk)
                call.Append(", NCHAR(31), ISNULL(").Append(Counted(column)).Append(", NCHAR(1))");
            fragments.Add(call.Append(')').ToString());
        }

        // With 250 columns there are three inner CONCATs of 100, 100 and 50, joined by one outer
        // CONCAT.
        return fragments.Count == 1 ? fragments[0] : "CONCAT(" + string.Join(", ", fragments) + ")";
    }

    // A column looked up by other columns only contributes its value when all of those are NULL.
    internal static string Counted(ChecksumColumn column)
    {
        // Columns without lookups, or with an empty lookup list, are rendered directly.
        if (column.LookedUpBy is not { Count: > 0 } lookup)
            return Render(column);
        // With no ELSE, the CASE yields NULL when any lookup column is set, and RowText then
        // writes NCHAR(1).
        return $"CASE WHEN {string.Join(" AND ", lookup.Select(s => Selected(s) + " IS NULL"))} THEN {Render(column)} END";
    }

    private static string Selected(string name) => "[q]." + Quoted(name);

    internal static string Render(ChecksumColumn column)
    {
        var col = Selected(column.Name);

        // CONVERT styles give culture-independent text for dates, floats, money and binary.
        var sqlType = column.DataType.ToLowerInvariant();

        var expression = sqlType switch
        {
            "datetime" or "datetime2" or "smalldatetime" or "date" or "time" or "datetimeoffset"
                => "CONVERT(NVARCHAR(40), " + col + ", 121)",
            "real" or "float"
                => "CONVERT(NVARCHAR(50), " + col + ", 3)",
            "money" or "smallmoney"
                => "CONVERT(NVARCHAR(50), " + col + ", 2)",
            "varbinary" or "timestamp" or "rowversion" or "binary"
                => "CONVERT(NVARCHAR(MAX), " + col + ", 1)",
            "image"
                => "CONVERT(NVARCHAR(MAX), CAST(" + col + " AS VARBINARY(MAX)), 1)",
            _ => "CAST(" + col + " AS NVARCHAR(MAX))",
        };

        return expression;
    }
}
