/*
 * Exposes one read-only MCP tool that lets an agent list, describe, query and text-search the
 * metadata tables named in the workspace and user settings. MetadataTable dispatches on the action
 * string to one of four private actions. Describe and query first check the requested table
 * against the merged configured list, search walks that whole list, and each of the three then
 * asks the session manager for the named connection. SQL is assembled as text: identifiers are
 * checked against a character whitelist and escaped per vendor, literal values have single quotes
 * doubled, and table names are qualified with a schema. Query and search rows come back through
 * McpRowMapper under a row cap and a character budget, and search shares that budget across
 * tables.
 */
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Linq;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common;
using EldeTia.Foundation.Database.Interfaces;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// MCP tool for inspecting the workspace's configured metadata tables
/// (vendor-specific catalog/dictionary tables like CS_DICT_TABLES). These
/// describe the database schema so external AI agents can reason about
/// tables, columns, and user-defined fields without needing to introspect
/// the database.
/// </summary>
[McpServerToolType]
public sealed class MetadataTools
{
    /// <summary>
    /// Resolves the saved connection named by the caller into a database session; used by describe,
    /// query and search, never by list.
    /// </summary>
    private readonly MCPSessionManager _sessionManager;
    /// <summary>
    /// Supplies the current workspace, whose settings hold the shared list of metadata tables.
    /// </summary>
    private readonly IWorkspaceService _workspaceService;
    /// <summary>
    /// Supplies per-user settings, whose metadata table list is merged after the workspace list in
    /// GetConfiguredTables.
    /// </summary>
    private readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;

    public MetadataTools(
        MCPSessionManager sessionManager,
        IWorkspaceService workspaceService,
        IWorkspaceUserSettingsService workspaceUserSettingsService)
    {
        _sessionManager = sessionManager;
        _workspaceService = workspaceService;
        _workspaceUserSettingsService = workspaceUserSettingsService;
    }

    /// <summary>
    /// Single entry point for all four actions; each action receives only its own parameters, so
    /// unrelated arguments such as maxRows on a search have no effect.
    /// </summary>
    [McpServerTool(Name = "metadata_table", ReadOnly = true), Description(
         "Inspects the workspace's configured metadata tables — vendor-specific catalog/dictionary tables " +
         "(e.g. CS_DICT_TABLES) that describe the schema (tables, columns, user-defined fields). Only tables " +
         "explicitly listed in the workspace configuration can be inspected; arbitrary tables are blocked. " +
         "Choose what to do via 'action':\n" +
         "  'list'      — returns the configured metadata table names. No other parameters needed. Result populates Tables.\n" +
         "  'describe'  — returns column definitions (ColumnName, DataType, AllowNull, MaxLength) for one metadata table. Requires tableName. Result populates Columns.\n" +
         "  'query'     — returns rows matching optional filters with optional column projection. Requires tableName. Filters are ANDed together. Set countOnly=true to skip the rows and just get a count via SELECT COUNT(*) (cheap on large tables). Result populates Rows + Count, or just Count when countOnly=true.\n" +
         "  'search'    — full-text-style scan across every configured metadata table for rows that mention searchTerm (case-insensitive, all text columns). Useful for open-ended questions like 'what is column ORDER_DATE'. Result populates Matches (per-table) + Errors (tables that couldn't be searched).\n" +
         "Example query — find user-defined columns on the ACCOUNT table: action='query', tableName='CS_DICT_COLUMNS', filters=[{column:'TABLE_NAME', operator:'=', value:'ACCOUNT'}, {column:'COLUMN_NAME', operator:'LIKE', value:'UDF_%'}]."
     )]
    public MetadataTableResult MetadataTable(
        [Description("Action: 'list', 'describe', 'query', or 'search'.")]
        string action,
        [Description("Metadata table name — required for 'describe' and 'query'. Must be one of the tables returned by action='list'. Ignored for 'list' and 'search'.")]
        string? tableName = null,
        [Description("Filters ANDed together (action='query' only). Each filter has column, operator, and value. Supported operators: =, <>, LIKE, NOT LIKE, IS NULL, IS NOT NULL.")]
        MetadataFilter[]? filters = null,
        [Description("Specific column names to return (action='query' only). Omit to return all columns. Ignored when countOnly=true.")]
        string[]? columns = null,
        [Description("Maximum rows to return (action='query', countOnly=false). Defaults to 1000.")]
        int maxRows = 1000,
        [Description("When true, action='query' returns just Count via SELECT COUNT(*) (Rows is null). Defaults to false. Ignored for other actions.")]
        bool countOnly = false,
        [Description("Search term (action='search' only). Required for 'search'. Matched case-insensitively against any text column.")]
        string? searchTerm = null,
        [Description("Maximum rows per table (action='search' only). Defaults to 50.")]
        int maxRowsPerTable = 50,
        [Description("Maximum cumulative stringified value length across returned rows (actions 'query' and 'search'). Stops the row stream early to keep big text/blob cells from blowing the host's context window. Defaults to 100000 (~25k tokens). Ignored for 'list' and 'describe'.")]
        int maxResultChars = 100_000,
        [Description("Per-query command timeout in seconds for actions that hit the database. 0 = no limit. Defaults to 30s — important on Oracle where the provider default is unbounded.")]
        int commandTimeoutSeconds = 30,
        [Description("Saved-connection name to run against. Required for 'describe', 'query', and 'search'; ignored for 'list'. Use list_saved_connections to discover names.")]
        string? connection = null,
        CancellationToken cancellationToken = default)
    {
        // The action is trimmed and lower-cased, so ' Query ' selects the query arm; a null action
        // leaves normalised null, which matches no string constant and lands in the throwing
        // default arm.
        string normalised = action?.Trim().ToLowerInvariant()!;
        return normalised switch
        {
            "list"     => ListAction(),
            "describe" => DescribeAction(tableName, commandTimeoutSeconds, connection),
            "query"    => QueryAction(tableName, filters, columns, maxRows, countOnly, maxResultChars, commandTimeoutSeconds, connection),
            "search"   => SearchAction(searchTerm, maxRowsPerTable, maxResultChars, commandTimeoutSeconds, connection),
            _ => throw new McpException($"Invalid action '{action}'. Expected 'list', 'describe', 'query', or 'search'.")
        };
    }

    /// <summary>
    /// Needs no database session, so listing works before any connection is chosen.
    /// </summary>
    private MetadataTableResult ListAction() =>
        new() { Action = "list", Tables = GetConfiguredTables() };

    private MetadataTableResult DescribeAction(string? tableName, int commandTimeoutSeconds, string? connection)
    {
        if (string.IsNullOrWhiteSpace(tableName))
        {
            throw new McpException("Action 'describe' requires 'tableName'.");
        }

        // Resolves to the configured spelling, which may include a schema prefix the caller left
        // out, so later SQL uses the configured name rather than the raw input.
        string resolved = ValidateAndResolveTable(tableName);
        // The connection is resolved only after the table passes validation, so an unconfigured
        // table is rejected without touching the session manager.
        IDatabaseSession session = _sessionManager.RequireSession(connection);

        // A zero-row probe returns only the result-set schema: Oracle has no TOP, so it uses
        // ROWNUM = 0, while every other vendor gets SELECT TOP 0.
        string metaSql = session.DatabaseVendor switch
        {
            DatabaseVendor.Oracle => $"SELECT * FROM {QualifyTableName(resolved, session)} WHERE ROWNUM = 0",
            _ => $"SELECT TOP 0 * FROM {QualifyTableName(resolved, session)}"
        };

        DataSet dataSet = session.ExecuteQuery(metaSql, commandTimeoutSeconds);
        
        // A missing result table yields an empty column list rather than an error.
        // DataColumn.MaxLength is -1 when no length is known, so only positive lengths are
        // reported and the rest become null.
        List<Dictionary<string, object?>> columns = dataSet.Tables.Count == 0
            ? new List<Dictionary<string, object?>>()
            : dataSet.Tables[0].Columns.Cast<DataColumn>()
                .Select(c => new Dictionary<string, object?>
                {
                    ["ColumnName"] = c.ColumnName,
                    ["DataType"] = c.DataType.Name,
                    ["AllowNull"] = c.AllowDBNull,
                    ["MaxLength"] = c.MaxLength > 0 ? c.MaxLength : null
                })
                .ToList();

        return new MetadataTableResult { Action = "describe", Columns = columns };
    }

    private MetadataTableResult QueryAction(
        string? tableName,
        MetadataFilter[]? filters,
        string[]? columns,
        int maxRows,
        bool countOnly,
        int maxResultChars,
        int commandTimeoutSeconds,
        string? connection)
    {
        if (string.IsNullOrWhiteSpace(tableName))
        {
            throw new McpException("Action 'query' requires 'tableName'.");
        }

        string resolved = ValidateAndResolveTable(tableName);
        IDatabaseSession session = _sessionManager.RequireSession(connection);
        // The WHERE clause is built before the countOnly branch, so bad filter columns or
        // operators are rejected in both modes.
        string whereClause = BuildWhereClause(filters, session);

        // Count mode ignores columns, maxRows and maxResultChars and returns no rows; the database
        // does the counting instead of rows being fetched and counted here.
        if (countOnly)
        {
            string countSql = $"SELECT COUNT(*) FROM {QualifyTableName(resolved, session)}";
            if (!string.IsNullOrEmpty(whereClause))
            {
                countSql += $" WHERE {whereClause}";
            }

            DataSet countSet = session.ExecuteQuery(countSql, commandTimeoutSeconds);
            long count = 0;
            // An empty result leaves the count at 0; Convert.ToInt64 accepts whichever numeric
            // type the provider returns for COUNT(*), and DBNull also becomes 0.
            if (countSet.Tables.Count > 0 && countSet.Tables[0].Rows.Count > 0)
            {
                object? raw = countSet.Tables[0].Rows[0][0];
                count = raw is DBNull ? 0 : Convert.ToInt64(raw);
            }

            return new MetadataTableResult
            {
                Action = "query",
                Rows = null,
                Count = count
            };
        }

        // A zero or negative row cap falls back to the default of 1000 rather than returning
        // nothing.
        if (maxRows <= 0)
        {
            maxRows = 1000;
        }

        // Throws before any SQL runs if a requested column contains characters outside the
        // identifier whitelist.
        string projection = BuildProjection(columns, session);

        string sql = $"SELECT {projection} FROM {QualifyTableName(resolved, session)}";
        if (!string.IsNullOrEmpty(whereClause))
        {
            sql += $" WHERE {whereClause}";
        }

        (List<Dictionary<string, object?>> rows, bool truncated) =
            ExecuteAndMap(session, sql, maxRows, maxResultChars, commandTimeoutSeconds);
        // Count here is the number of rows actually returned after the row cap and character
        // budget, not the total number of matching rows; countOnly gives that total.
        return new MetadataTableResult
        {
            Action = "query",
            Rows = rows,
            Count = rows.Count,
            Truncated = truncated
        };
    }

    private MetadataTableResult SearchAction(
        string? searchTerm,
        int maxRowsPerTable,
        int maxResultChars,
        int commandTimeoutSeconds,
        string? connection)
    {
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            throw new McpException("Action 'search' requires 'searchTerm'.");
        }

        // Search covers the merged configured list in its stored order, so an empty list is an
        // error here rather than an empty result.
        List<string> configured = GetConfiguredTables();
        if (configured.Count == 0)
        {
            throw new McpException("No metadata tables are configured for this workspace. Ask the user to configure them in the workspace settings.");
        }

        if (maxRowsPerTable <= 0)
        {
            maxRowsPerTable = 50;
        }

        IDatabaseSession session = _sessionManager.RequireSession(connection);

        var matches = new Dictionary<string, List<Dictionary<string, object?>>>();
        var errors = new List<MetadataTableIssue>();

        // Escaped once up front and reused for every table, since each table's LIKE pattern embeds
        // the same quoted term.
        string escapedTerm = EscapeSql(searchTerm);
        bool truncated = false;

        // Cumulative character budget across all tables in this call. Shared
        // with SearchTable / ExecuteAndMap so a search hitting several tables
        // can never blow past maxResultChars in aggregate.
        int remainingChars = maxResultChars > 0 ? maxResultChars : 100_000;
        // Each table receives whatever budget is left after earlier tables, so tables later in the
        // configured order see a smaller budget.
        foreach (string table in configured)
        {
            // Any exception from one table is recorded in Errors and the loop moves on, so one bad
            // entry does not abort the whole search; failed tables do not reduce the budget.
            try
            {
                (List<Dictionary<string, object?>> rows, bool tableTruncated) =
                    SearchTable(session, table, escapedTerm, maxRowsPerTable, remainingChars, commandTimeoutSeconds);
                if (tableTruncated)
                {
                    truncated = true;
                }

                if (rows.Count > 0)
                {
                    matches[table] = rows;

                    // Decrement the shared budget by what this table contributed.
                    foreach (Dictionary<string, object?> r in rows)
                    {
                        foreach (KeyValuePair<string, object?> kv in r)
                        {
                            // The budget counts both the key and the value's string form; a row
                            // {TABLE_NAME: ACCOUNT} lowers it by 10 + 7 = 17. Null values cost
                            // only their key.
                            remainingChars -= kv.Key.Length;
                            if (kv.Value != null)
                            {
                                remainingChars -= kv.Value.ToString()?.Length ?? 0;
                            }
                        }
                    }

                    // Once the shared budget is spent, the remaining tables are skipped; they
                    // appear in neither Matches nor Errors, and Truncated is set so the caller
                    // knows the result stops early.
                    if (remainingChars <= 0)
                    {
                        truncated = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept. Tables that return no rows are left out of
                // Matches instead of being added with an empty list.
                errors.Add(new MetadataTableIssue { TableName = table, Message = ex.Message });
            }
        }

        return new MetadataTableResult
        {
            Action = "search",
            Matches = matches,
            Errors = errors,
            Truncated = truncated
        };
    }

    private (List<Dictionary<string, object?>> Rows, bool Truncated) SearchTable(
        IDatabaseSession session,
        string tableName,
        string escapedTerm,
        int maxRows,
        int maxResultChars,
        int commandTimeoutSeconds)
    {
        // Fetch the shape with a zero-row probe so we know which columns are eligible for string searching.
        string metaSql = session.DatabaseVendor switch
        {
            DatabaseVendor.Oracle => $"SELECT * FROM {QualifyTableName(tableName, session)} WHERE ROWNUM = 0",
            _ => $"SELECT TOP 0 * FROM {QualifyTableName(tableName, session)}"
        };

        // The probe runs for every configured table in each search, so each table costs two round
        // trips: one for the shape and one for the matching rows.
        DataSet metaSet = session.ExecuteQuery(metaSql, commandTimeoutSeconds);
        if (metaSet.Tables.Count == 0)
        {
            return (new List<Dictionary<string, object?>>(), false);
        }

        // Only columns whose CLR type is string are searched; numeric, date and binary columns are
        // never compared with the term.
        List<string> textColumns = metaSet.Tables[0].Columns.Cast<DataColumn>()
            .Where(c => c.DataType == typeof(string))
            .Select(c => c.ColumnName)
            .ToList();

        // With no text columns there is nothing to put in the OR list, so the table contributes no
        // rows and no truncation instead of running a query with an empty WHERE.
        if (textColumns.Count == 0)
        {
            return (new List<Dictionary<string, object?>>(), false);
        }

        // '%' literal in the value must be passed through verbatim — only the surrounding quotes need escaping (already done via EscapeSql).
        string likePattern = $"'%{escapedTerm}%'";

        IEnumerable<string> conditions = textColumns.Select(col =>
        {
            // Column names here come from the database's own schema probe, so they are escaped but
            // not run through IsValidIdentifier.
            string escapedColumn = EscapeIdentifier(col, session);
            // Oracle LIKE is case-sensitive by default; wrap both sides in UPPER() to match the case-insensitive expectation of the other vendors.
            return session.DatabaseVendor == DatabaseVendor.Oracle
                ? $"UPPER({escapedColumn}) LIKE UPPER({likePattern})"
                : $"{escapedColumn} LIKE {likePattern}";
        });

        // Conditions are ORed so a row matches if any text column contains the term; columns A and
        // B on SQL Server give [A] LIKE '%term%' OR [B] LIKE '%term%'.
        string whereClause = string.Join(" OR ", conditions);
        string sql = $"SELECT * FROM {QualifyTableName(tableName, session)} WHERE {whereClause}";

        // The per-table row cap and the remaining shared budget are both passed on to the mapper.
        return ExecuteAndMap(session, sql, maxRows, maxResultChars, commandTimeoutSeconds);
    }

    /// <summary>
    /// Gatekeeper for describe and query: only names found in the merged configuration reach SQL,
    /// so tableName cannot target an arbitrary table.
    /// </summary>
    private string ValidateAndResolveTable(string tableName)
    {
        if (string.IsNullOrWhiteSpace(tableName))
        {
            throw new McpException("Table name is required.");
        }

        List<string> configured = GetConfiguredTables();
        if (configured.Count == 0)
        {
            throw new McpException("No metadata tables are configured for this workspace. Ask the user to configure them in the workspace settings.");
        }

        // Accept either the configured name itself or, for a configured
        // "SCHEMA.TABLE" entry, just its unqualified table part.
        string? match = configured.FirstOrDefault(t =>
            string.Equals(t, tableName, StringComparison.OrdinalIgnoreCase) ||
            (t.Contains('.') && string.Equals(t.Split('.', 2)[1], tableName, StringComparison.OrdinalIgnoreCase)));

        // Matching is case-insensitive and the first configured entry that matches wins; with
        // DICT.CS_DICT_TABLES configured, a caller's cs_dict_tables resolves to
        // DICT.CS_DICT_TABLES. The error lists every allowed name so the agent can retry.
        if (match == null)
        {
            throw new McpException($"Table '{tableName}' is not in the configured metadata tables. " +
                $"Allowed tables: {string.Join(", ", configured)}");
        }

        return match;
    }

    /// <summary>
    /// Omitted or empty columns mean SELECT *; otherwise every name must pass the whitelist before
    /// any is escaped, so one bad name rejects the whole projection.
    /// </summary>
    private static string BuildProjection(string[]? columns, IDatabaseSession session)
    {
        if (columns == null || columns.Length == 0)
        {
            return "*";
        }

        foreach (string column in columns)
        {
            if (!IsValidIdentifier(column))
            {
                throw new McpException($"Invalid column name: '{column}'.");
            }
        }

        return string.Join(", ", columns.Select(c => EscapeIdentifier(c, session)));
    }

    /// <summary>
    /// Returns an empty string when there are no filters, which callers treat as no WHERE clause.
    /// </summary>
    private static string BuildWhereClause(MetadataFilter[]? filters, IDatabaseSession session)
    {
        if (filters == null || filters.Length == 0)
        {
            return string.Empty;
        }

        var conditions = new List<string>();
        foreach (MetadataFilter filter in filters)
        {
            if (filter == null || string.IsNullOrWhiteSpace(filter.Column))
            {
                throw new McpException("Each filter must specify a column.");
            }

            if (!IsValidIdentifier(filter.Column))
            {
                throw new McpException($"Invalid filter column: '{filter.Column}'.");
            }

            string escapedColumn = EscapeIdentifier(filter.Column, session);
            // Operators are trimmed and upper-cased, so 'like' and ' is null ' are accepted, but
            // inner spacing must be a single space as in the case labels.
            string op = filter.Operator?.Trim().ToUpperInvariant() ?? string.Empty;

            switch (op)
            {
                case "=":
                case "<>":
                case "LIKE":
                case "NOT LIKE":
                    if (filter.Value == null)
                    {
                        throw new McpException($"Operator '{op}' requires a value for column '{filter.Column}'.");
                    }
                    // The value is emitted as a quoted string literal with quotes doubled; column
                    // TABLE_NAME, operator '=', value A'B on SQL Server gives [TABLE_NAME] =
                    // 'A''B'. LIKE wildcards in the value pass through unchanged.
                    conditions.Add($"{escapedColumn} {op} '{EscapeSql(filter.Value)}'");
                    break;
                case "IS NULL":
                case "IS NOT NULL":
                    // The null tests ignore any Value the caller sent.
                    conditions.Add($"{escapedColumn} {op}");
                    break;
                default:
                    throw new McpException($"Unsupported filter operator: '{filter.Operator}'. Supported: =, <>, LIKE, NOT LIKE, IS NULL, IS NOT NULL.");
            }
        }

        // All conditions are ANDed; filters cannot express OR.
        return string.Join(" AND ", conditions);
    }

    /// <summary>
    /// An empty DataSet maps to no rows and no truncation; otherwise only the first result table
    /// goes to McpRowMapper with the row cap and character budget.
    /// </summary>
    private static (List<Dictionary<string, object?>> Rows, bool Truncated) ExecuteAndMap(
        IDatabaseSession session,
        string sql,
        int maxRows,
        int maxResultChars,
        int commandTimeoutSeconds)
    {
        DataSet dataSet = session.ExecuteQuery(sql, commandTimeoutSeconds);
        if (dataSet.Tables.Count == 0)
        {
            return (new List<Dictionary<string, object?>>(), false);
        }

        return McpRowMapper.Map(dataSet.Tables[0], maxRows, maxResultChars);
    }

    /// <summary>
    /// Called by every action, so each call reflects current settings. Workspace entries come
    /// first, then user entries; blanks are dropped and Distinct keeps the first spelling of a
    /// case-insensitive duplicate, so user cs_dict is dropped when the workspace has CS_DICT.
    /// </summary>
    private List<string> GetConfiguredTables()
    {
        List<string>? fromWorkspace = _workspaceService.RequireCurrent.JsonModel.Settings.MetadataTables;

        if (fromWorkspace == null)
        {
            fromWorkspace = new List<string>();
        }

        // A missing user settings service or missing settings yields an empty list rather than an
        // error.
        List<string> fromUser = _workspaceUserSettingsService?.Settings?.MetadataTables ?? new List<string>();

        return fromWorkspace
            .Concat(fromUser)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // Accept unquoted identifiers including dotted schema.table. Reject anything
    // that could be part of an injection attempt (quotes, semicolons, comment
    // markers, whitespace inside the identifier).
    private static bool IsValidIdentifier(string name) =>
        name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '#');

    /// <summary>
    /// Oracle gets double-quoted identifiers and other vendors square brackets, each doubling its
    /// own closing character; ACCOUNT becomes "ACCOUNT" on Oracle and [ACCOUNT] elsewhere. Quoted
    /// Oracle identifiers match case exactly.
    /// </summary>
    private static string EscapeIdentifier(string identifier, IDatabaseSession session) =>
        session.DatabaseVendor == DatabaseVendor.Oracle
            ? $"\"{identifier.Replace("\"", "\"\"")}\""
            : $"[{identifier.Replace("]", "]]")}]";

    /// <summary>
    /// A dotted name is split at its first dot into schema and table, each escaped; otherwise the
    /// session's schema, when set, is prefixed. CS_DICT_TABLES with schema APP on SQL Server gives
    /// [APP].[CS_DICT_TABLES].
    /// </summary>
    private static string QualifyTableName(string tableName, IDatabaseSession session)
    {
        if (tableName.Contains('.'))
        {
            string[] parts = tableName.Split('.', 2);
            return $"{EscapeIdentifier(parts[0], session)}.{EscapeIdentifier(parts[1], session)}";
        }

        string escaped = EscapeIdentifier(tableName, session);
        if (!string.IsNullOrWhiteSpace(session.SchemaName))
        {
            return $"{EscapeIdentifier(session.SchemaName!, session)}.{escaped}";
        }
        return escaped;
    }

    /// <summary>
    /// Only doubles single quotes, so the result belongs inside a single-quoted literal; it leaves
    /// identifiers and LIKE wildcards untouched.
    /// </summary>
    private static string EscapeSql(string value) => value.Replace("'", "''");
}
