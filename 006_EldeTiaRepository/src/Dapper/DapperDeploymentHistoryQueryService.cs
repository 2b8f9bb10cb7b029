/*
 * Builds and runs read-only SQL against deployment audit tables through Dapper, picking Oracle
 * colon or SQL Server at-sign parameter syntax from the connection's runtime type name.
 * GetHistoryPageAsync needs a capabilities object, such as the one DetectSchemaCapabilitiesAsync
 * returns, and the same flags decide both which columns are selected and which ones MapHistoryRow
 * reads. Table names are checked against a character whitelist before being interpolated into SQL,
 * while filter values and ids are sent as bound parameters. Rows come back as dynamic objects and
 * are mapped by hand, with LOG_OUTPUT and SCRIPT blobs passed through StringCompressor.Unzip.
 */
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using EldeTia.Common.Utils;
using EldeTia.Foundation.Database.Interfaces;

namespace EldeTia.Repository.Dapper;

/// <summary>
/// Dapper-based implementation of <see cref="IDeploymentHistoryQueryService"/> for querying
/// the deployment audit tables (history, summary and reversal).
///
/// Supports both SQL Server (@ parameters) and Oracle (: parameters); pagination
/// uses OFFSET/FETCH on both. Schema capabilities are detected
/// at runtime via probe queries (TOP for SQL Server, ROWNUM for Oracle), allowing
/// compatibility with migrated (Oracle) databases that may have a reduced schema.
/// </summary>
public class DapperDeploymentHistoryQueryService : IDeploymentHistoryQueryService
{
    /// <summary>
    /// Accepts only word characters, dots, square brackets and double quotes, so
    /// "dbo.DEPLOY_HISTORY" or "[dbo].[AUDIT]" match, but any space, semicolon, comma, dash or
    /// parenthesis makes the whole name fail.
    /// </summary>
    private static readonly Regex SafeIdentifierRegex =
        new(@"^[\w\.\[\]\""]+$", RegexOptions.Compiled);

    /// <summary>
    /// Validates and sanitizes table name to prevent SQL injection.
    /// </summary>
    private static string SanitizeTableName(string tableName)
    {
        // Rejects blank names first so they get their own message instead of the generic
        // invalid-name one.
        if (string.IsNullOrWhiteSpace(tableName))
            throw new ArgumentException("Table name cannot be null or empty.", nameof(tableName));
        
        if (!SafeIdentifierRegex.IsMatch(tableName))
            throw new ArgumentException($"Invalid table name: {tableName}", nameof(tableName));
        
        // The name is returned unchanged; it is validated only, not quoted or escaped.
        return tableName;
    }

    /// <summary>
    /// Any connection whose concrete type name contains "Oracle" in any casing, such as
    /// OracleConnection, gets colon parameters and ROWNUM probes; every other type is treated as
    /// SQL Server.
    /// </summary>
    private static bool IsOracle(DbConnection connection) =>
        connection.GetType().Name.Contains("Oracle", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public async Task<DeploymentHistorySchemaCapabilities> DetectSchemaCapabilitiesAsync(
        DbConnection connection,
        string auditTableName,
        CancellationToken cancellationToken = default)
    {
        // Validate table name to prevent SQL injection
        string table = SanitizeTableName(auditTableName);

        // The two probes run one after the other, and END_TIME is assumed to be present whenever
        // START_TIME is, because only START_TIME is probed.
        return new DeploymentHistorySchemaCapabilities
        {
            HasStatusColumn = await ProbeColumnAsync(connection, table, "STATUS"),
            HasStartEndTimeColumns = await ProbeColumnAsync(connection, table, "START_TIME")
        };
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DeploymentHistoryRecord>> GetHistoryPageAsync(
        DbConnection connection,
        string auditTableName,
        DeploymentHistorySchemaCapabilities capabilities,
        int pageIndex,
        int pageSize,
        string? workItemFilter = null,
        CancellationToken cancellationToken = default)
    {
        // Validate table name to prevent SQL injection
        string table = SanitizeTableName(auditTableName);
        bool isOracle = IsOracle(connection);

        var query = new StringBuilder();
        // These columns are always selected; the optional ones are added only when their flag is
        // set, because naming a missing column would make the whole query fail.
        query.Append("SELECT ID, WORK_ITEM, VERSION, ARTIFACT, REVERSAL_ID");
        if (capabilities.HasStatusColumn)
            query.Append(", STATUS");
        if (capabilities.HasStartEndTimeColumns)
            query.Append(", START_TIME, END_TIME");
        query.Append(", LOG_OUTPUT");
        query.Append($" FROM {table}");

        var parameters = new DynamicParameters();

        // A null, empty or whitespace filter adds no WHERE clause, so every row in the table is
        // paged.
        if (!string.IsNullOrWhiteSpace(workItemFilter))
        {
            query.Append(isOracle ? " WHERE WORK_ITEM = :WorkItem" : " WHERE WORK_ITEM = @WorkItem");
            parameters.Add("WorkItem", workItemFilter);
        }

        // Newest first: by START_TIME when it exists, otherwise by descending ID.
        if (capabilities.HasStartEndTimeColumns)
            query.Append(" ORDER BY START_TIME DESC");
        else
            query.Append(" ORDER BY ID DESC");

        // pageIndex is zero-based: pageIndex 2 with pageSize 25 gives Offset 50, returning rows 51
        // to 75 of the ordered result.
        if (isOracle)
        {
            query.Append(" OFFSET :Offset ROWS FETCH NEXT :PageSize ROWS ONLY");
            parameters.Add("Offset", pageIndex * pageSize);
            parameters.Add("PageSize", pageSize);
        }
        else
        {
            query.Append(" OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY");
            parameters.Add("Offset", pageIndex * pageSize);
            parameters.Add("PageSize", pageSize);
        }

        // CommandDefinition carries the cancellation token to the query execution.
        var command = new CommandDefinition(
            query.ToString(),
            parameters,
            cancellationToken: cancellationToken);

        var rows = await connection.QueryAsync(command);

        var historyRecords = new List<DeploymentHistoryRecord>();
        foreach (var row in rows)
        {
            // The same capabilities are passed to the mapper so it never reads a column this query
            // did not select.
            historyRecords.Add(MapHistoryRow(row, capabilities));
        }

        return historyRecords;
    }

    /// <inheritdoc />
    public async Task<int> GetHistoryCountAsync(
        DbConnection connection,
        string auditTableName,
        string? workItemFilter = null,
        CancellationToken cancellationToken = default)
    {
        // Validate table name to prevent SQL injection
        string table = SanitizeTableName(auditTableName);
        bool isOracle = IsOracle(connection);

        // Uses the same filter rule as GetHistoryPageAsync, so the count matches the total number
        // of rows that paging can reach.
        var query = new StringBuilder($"SELECT COUNT(*) FROM {table}");

        var parameters = new DynamicParameters();

        if (!string.IsNullOrWhiteSpace(workItemFilter))
        {
            query.Append(isOracle ? " WHERE WORK_ITEM = :WorkItem" : " WHERE WORK_ITEM = @WorkItem");
            parameters.Add("WorkItem", workItemFilter);
        }

        var command = new CommandDefinition(query.ToString(), parameters, cancellationToken: cancellationToken);

        return await connection.ExecuteScalarAsync<int>(command);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DeploymentReversalRecord>> GetReversalsByHistoryIdAsync(
        DbConnection connection,
        string reversalTableName,
        int historyId,
        CancellationToken cancellationToken = default)
    {
        // Validate table name to prevent SQL injection
        string table = SanitizeTableName(reversalTableName);
        bool isOracle = IsOracle(connection);

        // Oracle uses :ParamName, SQL Server uses @ParamName
        string paramPlaceholder = isOracle ? ":HistoryId" : "@HistoryId";
        // Reversal rows share the ID of their history row and are returned in ascending SEQUENCE
        // order.
        string query = $@"SELECT ID, SEQUENCE, CATEGORY, NAME, SCRIPT FROM {table} WHERE ID = {paramPlaceholder} ORDER BY SEQUENCE ASC";

        var command = new CommandDefinition(query, new { HistoryId = historyId }, cancellationToken: cancellationToken);

        var rows = await connection.QueryAsync(command);

        var reversals = new List<DeploymentReversalRecord>();
        foreach (var row in rows)
        {
            reversals.Add(MapReversalRow(row));
        }

        return reversals;
    }

    
    /// <inheritdoc />
    public async Task<IReadOnlyList<DeploymentSummaryRecord>> GetSummaryByHistoryIdAsync(
        DbConnection connection,
        string summaryTableName,
        int historyId,
        CancellationToken cancellationToken = default)
    {
        // Validate table name to prevent SQL injection
        string table = SanitizeTableName(summaryTableName);
        bool isOracle = IsOracle(connection);

        // Oracle uses :ParamName, SQL Server uses @ParamName
        string paramPlaceholder = isOracle ? ":HistoryId" : "@HistoryId";
        // There is no ORDER BY here, so the order of summary rows is whatever the database
        // returns.
        string query = $@"SELECT ID, TABLE_NAME, INSERTED, UPDATED, DELETED FROM {table} WHERE ID = {paramPlaceholder}";

        var command = new CommandDefinition(query, new { HistoryId = historyId }, cancellationToken: cancellationToken);

        // A null TABLE_NAME becomes an empty string, while the three count columns are cast
        // straight to int.
        return (await connection.QueryAsync(command))
            .Select(row => new DeploymentSummaryRecord
                {
                    Id = (int)row.ID,
                    TableName = row.TABLE_NAME ?? "",
                    Inserted = (int)row.INSERTED,
                    Updated = (int)row.UPDATED,
                    Deleted = (int)row.DELETED,
                })
            .ToList();
    }
    #region Schema capability probing

    /// <summary>
    /// Probes whether a column exists in a table by selecting at most one row
    /// (TOP 1 on SQL Server, ROWNUM on Oracle).
    /// This allows schema detection on migrated (Oracle) databases that may
    /// have a reduced or different replica schema.
    /// </summary>
    private static async Task<bool> ProbeColumnAsync(
        DbConnection connection,
        string tableName,
        string columnName)
    {
        // Any exception counts as a missing column, so a missing table, lost connection or
        // permission error also yields false.
        try
        {
            string query;
            if (IsOracle(connection))
            {
                // Neither probe needs data: an empty table still returns true because the query
                // compiles and runs, with ExecuteScalarAsync simply yielding no value.
                query = $"SELECT {columnName} FROM {tableName} WHERE ROWNUM <= 1";
            }
            else
            {
                query = $"SELECT TOP 1 {columnName} FROM {tableName}";
            }
            await connection.ExecuteScalarAsync(query);
            return true;
        }
        catch
        {
            return false; // Column does not exist
        }
    }

    #endregion

    #region Row mapping

    private static DeploymentHistoryRecord MapHistoryRow(
        dynamic row,
        DeploymentHistorySchemaCapabilities capabilities)
    {
        // REVERSAL_ID maps both DBNull and null to a null ReversalId; the string columns fall back
        // to an empty string.
        var record = new DeploymentHistoryRecord
        {
            Id = (int)row.ID,
            WorkItem = row.WORK_ITEM ?? "",
            Version = (int)row.VERSION,
            Artifact = row.ARTIFACT ?? "",
            ReversalId = row.REVERSAL_ID is DBNull or null ? null : (int?)row.REVERSAL_ID,
        };

        if (capabilities.HasStatusColumn)
        {
            object? statusVal = row.STATUS;
            // Only the first character of STATUS is kept, so "S" and "SUCCESS" both give 'S'; an
            // empty string sets Status to null, and a NULL leaves it untouched.
            if (statusVal is not null and not DBNull)
            {
                var statusStr = statusVal?.ToString();
                record.Status = statusStr is { Length: > 0 } ? statusStr[0] : null;
            }
        }

        if (capabilities.HasStartEndTimeColumns)
        {
            // Each time is assigned only when the column holds a value, so a NULL START_TIME or
            // END_TIME leaves that property untouched.
            if (row.START_TIME is not null and not DBNull)
                record.StartTime = (DateTime)row.START_TIME;

            if (row.END_TIME is not null and not DBNull)
                record.EndTime = (DateTime)row.END_TIME;
        }

        // Decompress LOG_OUTPUT if present
        var logOutputBytes = row.LOG_OUTPUT as byte[];
        // The as-cast turns DBNull or a non-byte value into null, so a NULL, missing or
        // zero-length blob leaves LogOutput unset instead of calling Unzip.
        if (logOutputBytes is not null && logOutputBytes.Length > 0)
            record.LogOutput = StringCompressor.Unzip(logOutputBytes);

        return record;
    }

    /// <summary>
    /// Maps one reversal row, decompressing its SCRIPT blob; ID and SEQUENCE are cast to int, and
    /// CATEGORY and NAME default to an empty string.
    /// </summary>
    private static DeploymentReversalRecord MapReversalRow(dynamic row)
    {
        var record = new DeploymentReversalRecord
        {
            Id = (int)row.ID,
            Sequence = (int)row.SEQUENCE,
            Category = row.CATEGORY ?? "",
            Name = row.NAME ?? "",
        };

        // Decompress SCRIPT
        var scriptBytes = row.SCRIPT as byte[];
        // A NULL or zero-length SCRIPT leaves Script unset, following the same rule as LOG_OUTPUT.
        if (scriptBytes is not null && scriptBytes.Length > 0)
            record.Script = StringCompressor.Unzip(scriptBytes);

        return record;
    }

    
    #endregion
}
