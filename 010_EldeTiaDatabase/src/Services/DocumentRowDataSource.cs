#nullable enable

using System.Data;
using System.Text.Json.Nodes;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Services;

/// <summary>
/// The row surface a data document scripts against: each table's captured rows, typed by the
/// document's logical column kinds, in place of a query on the source database.
///
/// The surface carries no database connection: queries return empty tables, and build-time
/// statements are ignored.
/// </summary>
public sealed class DocumentRowDataSource : IRowDataSource
{
    private readonly string? _databaseContextName;
    private readonly Dictionary<int, DataDocumentTable> _tablesById = new();
    private readonly Dictionary<int, Dictionary<string, Dictionary<string, XmlSubstitutionResult>>>
        _substitutionsByTable = new();

    public DocumentRowDataSource(DataDocument document, bool useCapturedDatabaseContext = true)
    {
        ArgumentNullException.ThrowIfNull(document);

        _databaseContextName = useCapturedDatabaseContext ? document.DatabaseContextName : null;
        LicensedTo = document.LicensedTo;

        foreach (var table in document.Tables)
        {
            _tablesById[table.Id] = table;

            if (table.XmlSubstitutions is { Count: > 0 } recorded)
                _substitutionsByTable[table.Id] = XmlSubstitutionCapture.Restore(recorded);
        }
    }

    public string? LicensedTo { get; }

    /// <summary>
    /// The document's rows for the table; asked for a delete script, its columns only. A table the
    /// document does not hold gets an empty table with no columns.
    /// </summary>
    public DataTable GetTableData(TableDefinition table, ISqlComponent component, bool excludeData)
    {
        ArgumentNullException.ThrowIfNull(table);

        if (table.Table is not { } target || !_tablesById.TryGetValue(target.Id, out var captured))
            return new DataTable();

        var dt = CreateDataTable(captured, captured.Rows);

        if (!excludeData)
        {
            foreach (var values in captured.Rows)
                dt.Rows.Add(NewRow(dt, captured, values));
        }

        return dt;
    }

    public DataTable ExecuteQuery(string sql) => new();

    /// <summary>
    /// Any scalar query returns the captured database context name, whatever the SQL says.
    /// </summary>
    public string? ExecuteScalarString(string sql) => _databaseContextName;

    public void ExecuteBuildTimeStatement(string sql)
    {
    }

    public Dictionary<string, Dictionary<string, XmlSubstitutionResult>>? GetXmlSubstitutions(
        TableDefinition table)
    {
        ArgumentNullException.ThrowIfNull(table);

        return table.Table is { } target && _substitutionsByTable.TryGetValue(target.Id, out var coded)
            ? coded
            : null;
    }

    /// <summary>
    /// An empty table with the document table's columns, in its order and at each logical kind's
    /// CLR type; a name the rows carry that the table does not declare is added after them as text.
    /// </summary>
    public static DataTable CreateDataTable(DataDocumentTable table, IEnumerable<JsonObject> rows)
    {
        ArgumentNullException.ThrowIfNull(table);

        var dt = new DataTable(table.Name);

        foreach (var (name, type) in table.Columns ?? [])
            dt.Columns.Add(name, LogicalTypeMapper.ClrTypeForKind(type.Kind));

        foreach (var row in rows ?? [])
        {
            foreach (var (name, _) in row)
            {
                if (!dt.Columns.Contains(name))
                    dt.Columns.Add(name, typeof(string));
            }
        }

        return dt;
    }

    /// <summary>A new row of the table holding the decoded values; the caller adds it.</summary>
    public static DataRow NewRow(DataTable dt, DataDocumentTable table, JsonObject values)
    {
        ArgumentNullException.ThrowIfNull(dt);
        ArgumentNullException.ThrowIfNull(values);

        var row = dt.NewRow();

        foreach (var (name, node) in values)
        {
            var kind = table.Columns is not null && table.Columns.TryGetValue(name, out var type)
                ? type.Kind
                : LogicalTypeKind.String;

            row[name] = DataValueEncoder.Decode(node, kind) ?? DBNull.Value;
        }

        return row;
    }
}
