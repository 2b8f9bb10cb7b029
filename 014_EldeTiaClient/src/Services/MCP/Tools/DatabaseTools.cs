/*
 * Exposes MCP tools that resolve a saved-connection name through MCPSessionManager.RequireSession
 * and then read from that session: its descriptive fields, the provider's Tables and Columns
 * schema collections, or the result of an SQL statement. Every table result is flattened by Rows
 * into column-name/value dictionaries, with DBNull turned into null. SQL with allowWrite goes
 * through WriteOperationGuard, while read-only SQL must first pass SqlReadOnlyValidator, whose
 * reason text becomes the McpException message.
 */
using System.ComponentModel;
using System.Data;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// MCP tools that look into a live database: the session in use, its tables, one table's columns,
/// and ad-hoc SQL (read-only unless writes are allowed for the workspace and category).
/// </summary>
[McpServerToolType]
public sealed class DatabaseTools
{
    private readonly MCPSessionManager _sessionManager;
    private readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;

    public DatabaseTools(MCPSessionManager sessionManager, IWorkspaceUserSettingsService workspaceUserSettingsService)
    {
        _sessionManager = sessionManager;
        _workspaceUserSettingsService = workspaceUserSettingsService;
    }

    [McpServerTool(Name = "get_database_context", ReadOnly = true)]
    [Description("Reports the database session behind a saved connection: connection name, vendor, schema and summary.")]
    public Dictionary<string, string> GetDatabaseContext(
        [Description("Saved-connection name; use list_saved_connections to discover names.")] string connection)
    {
        var session = _sessionManager.RequireSession(connection);
        return new Dictionary<string, string>
        {
            ["ConnectionName"] = session.ConnectionName,
            ["DatabaseVendor"] = session.DatabaseVendor.ToString(),
            ["SchemaName"] = session.SchemaName,
            ["ConnectionSummary"] = session.ConnectionSummary
        };
    }

    [McpServerTool(Name = "get_database_schema", ReadOnly = true)]
    [Description("Lists the tables of the database (schema and table name), as the provider's schema catalog reports them.")]
    public List<Dictionary<string, object?>> GetDatabaseSchema(
        [Description("Saved-connection name; use list_saved_connections to discover names.")] string connection)
    {
        // The connection is disposed when the call returns and is opened here only when it is not
        // already open, before GetSchema reads the catalog.
        using var db = _sessionManager.RequireSession(connection).GetConnection();
        if (db.State != ConnectionState.Open) db.Open();
        // int.MaxValue leaves the table list uncapped.
        return Rows(db.GetSchema("Tables"), int.MaxValue);
    }

    [McpServerTool(Name = "get_table_details", ReadOnly = true)]
    [Description("Lists the columns of one table (name, data type, length, nullability) from the provider's schema catalog.")]
    public List<Dictionary<string, object?>> GetTableDetails(
        [Description("Table name.")] string tableName,
        [Description("Saved-connection name; use list_saved_connections to discover names.")] string connection)
    {
        // The whole Columns collection is loaded and filtered in memory, so every column of every
        // table is read for each call.
        using var db = _sessionManager.RequireSession(connection).GetConnection();
        if (db.State != ConnectionState.Open) db.Open();
        var columns = db.GetSchema("Columns");
        // Providers name the table column either TABLE_NAME or TABLENAME, and the filter uses
        // whichever exists. Matching ignores case, so "orders" matches "ORDERS", and same-named
        // tables in different schemas all come back together.
        return Rows(columns, int.MaxValue)
            .Where(r => r.TryGetValue(columns.Columns.Contains("TABLE_NAME") ? "TABLE_NAME" : "TABLENAME", out var name)
                        && string.Equals(name?.ToString(), tableName, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    [McpServerTool(Name = "execute_sql")]
    [Description("Runs ad-hoc SQL. Read-only by default: only statements that read are accepted and rows are returned. " +
                 "With allowWrite=true the statement runs as given (needs write access for the workspace and the Database Access category).")]
    public List<Dictionary<string, object?>> ExecuteSql(
        [Description("The SQL text.")] string sql,
        [Description("Saved-connection name; use list_saved_connections to discover names.")] string connection,
        [Description("Allow statements that change data. Defaults to false.")] bool allowWrite = false,
        [Description("Maximum rows to return. Defaults to 1000.")] int maxRows = 1000,
        [Description("Command timeout in seconds; 0 = no limit. Defaults to 30.")] int commandTimeoutSeconds = 30)
    {
        var session = _sessionManager.RequireSession(connection);
        // With allowWrite the validator is skipped and the write guard is consulted instead;
        // without it, a non-null reason from Validate stops the call before the SQL reaches the
        // database.
        if (allowWrite)
            WriteOperationGuard.RequireWriteAccess(_workspaceUserSettingsService, MCPToolCategory.DatabaseAccess);
        else if (SqlReadOnlyValidator.Validate(sql, session.DatabaseVendor) is { } reason)
            throw new McpException(reason);

        // Only the first result table is returned and any further result sets are dropped; a
        // result with no tables gives an empty list.
        var data = session.ExecuteQuery(sql, commandTimeoutSeconds);
        return data.Tables.Count == 0 ? new List<Dictionary<string, object?>>() : Rows(data.Tables[0], maxRows);
    }

    /// <summary>
    /// Take keeps at most maxRows rows, so a maxRows of 0 or below returns no rows at all rather
    /// than an uncapped list.
    /// </summary>
    private static List<Dictionary<string, object?>> Rows(DataTable table, int maxRows) =>
        table.Rows.Cast<DataRow>().Take(maxRows)
            .Select(row => table.Columns.Cast<DataColumn>()
                .ToDictionary(c => c.ColumnName, c => row[c] is DBNull ? null : row[c]))
            .ToList();
}
