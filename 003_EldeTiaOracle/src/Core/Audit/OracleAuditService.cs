/*
 * Records deployment audit data in Oracle tables and reads it back. It writes a history row per
 * run, compressed copies of script files in a reversal table and per-table row counts in a summary
 * table, then later extracts those scripts to disk with a manifest. Each method builds its table
 * name from AuditSchema plus the configured table name, upper-cased, and gets a connection from
 * the provider. It opens that connection when needed and runs parameterized commands, with most
 * writes inside a transaction. The ID returned by CreateAuditHistoryRecord is the key the other
 * writes read from auditOptions.AuditHistoryId. ExtractCompensationRecords resolves that ID,
 * latest matching run when none is given, and copies the run's work item, version and artifact
 * back into auditOptions.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using EldeTia.Core.Logging;
using EldeTia.Core.Utils;
using EldeTia.Data.Extensions;
using EldeTia.Data.Model;
using EldeTia.Database.Audit;
using EldeTia.Foundation.Database;
using EldeTia.Oracle.Common;
using EldeTia.Oracle.Common.Audit;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

namespace EldeTia.Oracle.Core.Audit;

public class OracleAuditService : OracleAuditServiceBase
{
    /// <summary>
    /// Each method asks this provider for a connection per call and disposes it when the method
    /// ends.
    /// </summary>
    private readonly IOracleConnectionProvider _connectionProvider;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public OracleAuditService(IOracleConnectionProvider oracleConnectionProvider)
    {
        _connectionProvider = oracleConnectionProvider;
    }

    /// <summary>
    /// Runs the given SQL text as is, with no parameters and no explicit transaction.
    /// </summary>
    protected override async Task ExecuteNonQuery(string sql)
    {
        using var connection = await _connectionProvider.GetConnectionAsync();
        // The provider may return a connection that is already open, and calling Open on an open
        // connection throws InvalidOperationException, so it is opened only when not already open.
        if (connection.State != ConnectionState.Open)
        {
            connection.Open();
        }

        await using var cmd = new OracleCommand(sql, connection as OracleConnection);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts one history row stamped with the database's CURRENT_TIMESTAMP and returns the ID the
    /// table generated, read back through RETURNING INTO.
    /// </summary>
    public override async Task<int> CreateAuditHistoryRecord(string workItem, IAuditOptions auditOptions)
    {
        // A blank or whitespace schema leaves the table name unqualified; for example schema
        // "deploy" and table "audit_history" give "DEPLOY.AUDIT_HISTORY".
        var historyTable = string.IsNullOrWhiteSpace(auditOptions.AuditSchema)
            ? auditOptions.AuditHistoryTableName
            : $"{auditOptions.AuditSchema}.{auditOptions.AuditHistoryTableName}";
        // The table name is spliced into the SQL text rather than bound, because Oracle bind
        // variables cannot stand for identifiers.
        historyTable = historyTable.ToUpperInvariant();

        using var connection = await _connectionProvider.GetConnectionAsync();
        if (connection.State != ConnectionState.Open)
        {
            connection.Open();
        }

        await using var cmd = new OracleCommand(
            $"INSERT INTO {historyTable} (WORK_ITEM, ARTIFACT, VERSION, START_TIME, REVERSAL_ID) VALUES (:WorkItem, :Artifact, :Version, CURRENT_TIMESTAMP, :ReversalId) RETURNING ID INTO :InsertedId",
            connection as OracleConnection);

        // Declared outside the try so the catch can roll back; it stays null if BeginTransaction
        // itself throws, hence the null-conditional call.
        OracleTransaction transaction = null;

        try
        {
            transaction = cmd.Connection.BeginTransaction();
            cmd.Parameters.Add("WorkItem", OracleDbType.Varchar2, 50).Value = workItem;
            cmd.Parameters.Add("Artifact", OracleDbType.Varchar2, 50).Value = auditOptions.ArtifactName;
            cmd.Parameters.Add("Version", OracleDbType.Int32).Value = auditOptions.VersionNumber;
            // A reversal ID of zero or less is stored as NULL, so 7 binds 7 and 0 binds DBNull;
            // the object cast gives both branches one type.
            cmd.Parameters.Add(new OracleParameter("ReversalId",
                auditOptions.AuditReversalId > 0 ? (object)auditOptions.AuditReversalId : DBNull.Value));
            // Declared with ReturnValue direction so the driver fills it from RETURNING ID INTO
            // after execution; its value is read only after the commit.
            cmd.Parameters.Add(new OracleParameter("InsertedId", OracleDbType.Decimal, ParameterDirection.ReturnValue));
            // ODP.NET binds parameters by position unless BindByName is set, so this makes the
            // colon names in the SQL match the parameter names.
            cmd.BindByName = true;
            cmd.ExecuteNonQuery();
            transaction.Commit();

            // The returned value goes through its string form into Convert.ToInt32; an ID outside
            // the int range makes that call throw OverflowException.
            var newInsertId = Convert.ToInt32(cmd.Parameters["InsertedId"].Value.ToString());
            return newInsertId;
        }
        catch (Exception e)
        {
            transaction?.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Stores one script file as a reversal row under the current history ID. The sequence fixes
    /// its order on extraction, and the category becomes its subfolder name there.
    /// </summary>
    protected override async Task CreateOracleAuditReversalRecord(FileInfo fileInfo, int sequence, string category,
        IAuditOptions options)
    {
        var reversalTable = string.IsNullOrWhiteSpace(options.AuditSchema)
            ? options.AuditReversalTableName
            : $"{options.AuditSchema}.{options.AuditReversalTableName}";

        reversalTable = reversalTable.ToUpperInvariant();
        try
        {
            // The whole file is read as UTF-8 text and compressed to bytes;
            // ExtractCompensationRecords reverses this with StringCompressor.Unzip.
            var scriptData = await File.ReadAllTextAsync(fileInfo.FullName, Encoding.UTF8);
            var outputZip = StringCompressor.Zip(scriptData);

            var cmdString = new StringBuilder();
            cmdString.Append(
                $"INSERT INTO {reversalTable} (ID, SEQUENCE, CATEGORY, NAME, SCRIPT) ");
            cmdString.Append("VALUES (:Id, :Sequence, :Category, :Name, :Script)");

            await using var connection = (await _connectionProvider.GetConnectionAsync()) as OracleConnection;
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            await using var cmd = new OracleCommand(cmdString.ToString(), connection);

            OracleTransaction transaction = null;
            try
            {
                // A temporary BLOB is created on the same connection and filled before the
                // transaction starts, then bound as the Script value.
                var clob = new OracleBlob(connection);
                await clob.WriteAsync(outputZip);
                transaction = cmd.Connection.BeginTransaction();
                // Id is the history row's ID, so every script of one run shares it and rows differ
                // by SEQUENCE.
                cmd.Parameters.Add("Id", OracleDbType.Int32).Value = options.AuditHistoryId;
                cmd.Parameters.Add("Sequence", OracleDbType.Int32).Value = sequence;
                cmd.Parameters.Add("Category", OracleDbType.Varchar2).Value = category;
                cmd.Parameters.Add("Name", OracleDbType.Varchar2).Value = fileInfo.Name;
                cmd.Parameters.Add("Script", OracleDbType.Blob).Value = clob;
                cmd.BindByName = true;
                cmd.ExecuteNonQuery();
                transaction.Commit();
            }
            catch (Exception e)
            {
                transaction?.Rollback();
                throw;
            }
        }
        catch (Exception e)
        {
            // Logs the script name and rethrows, so the caller still sees the failure, unlike the
            // update and summary methods, which swallow theirs.
            _logger.LogError(e, $"Failed to write compensation record for script '{fileInfo.Name}'");
            throw;
        }
    }

    /// <summary>
    /// Completes the history row for auditOptions.AuditHistoryId by storing the log bytes as a
    /// BLOB, setting END_TIME, and setting STATUS to 'F' when hasErrors is true or 'S' otherwise.
    /// </summary>
    protected override async Task UpdateOracleAuditRecordWithLogOutput(byte[] logOutput, bool hasErrors,
        IAuditOptions auditOptions)
    {
        try
        {
            var historyTable = string.IsNullOrWhiteSpace(auditOptions.AuditSchema)
                ? auditOptions.AuditHistoryTableName
                : $"{auditOptions.AuditSchema}.{auditOptions.AuditHistoryTableName}";

            historyTable = historyTable.ToUpperInvariant();

            var cmdString =
                $"UPDATE {historyTable} SET LOG_OUTPUT = :LogOutput, STATUS = :Status, END_TIME = CURRENT_TIMESTAMP WHERE ID = :Id";

            await using var connection = (await _connectionProvider.GetConnectionAsync()) as OracleConnection;
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            await using var cmd = new OracleCommand(cmdString, connection);
            OracleTransaction transaction = null;
            try
            {
                var clob = new OracleBlob(connection);
                await clob.WriteAsync(logOutput);
                transaction = cmd.Connection.BeginTransaction();
                cmd.Parameters.Add("Id", OracleDbType.Int32).Value = auditOptions.AuditHistoryId;
                cmd.Parameters.Add("Status", OracleDbType.Char).Value = hasErrors ? 'F' : 'S';
                cmd.Parameters.Add("LogOutput", OracleDbType.Blob).Value = clob;
                cmd.BindByName = true;
                cmd.ExecuteNonQuery();
                transaction.Commit();
            }
            catch (Exception e)
            {
                transaction?.Rollback();
                throw;
            }
        }
        catch (Exception e)
        {
            // The error is logged and not rethrown, so callers carry on without knowing the
            // history row was left unfinished.
            _logger.LogError(e, "Failed to update audit record with log output");
        }
    }

    /// <summary>
    /// Writes one summary row per entry of TableOrderedList, in list order, all under a single
    /// transaction, so either every row commits or none does; an empty list commits nothing.
    /// </summary>
    protected override async Task CreateOracleDeploymentSummary(DeploymentSummary deploymentSummary,
        IAuditOptions auditOptions)
    {
        try
        {
            var summaryTable = string.IsNullOrWhiteSpace(auditOptions.AuditSchema)
                ? auditOptions.AuditSummaryTableName
                : $"{auditOptions.AuditSchema}.{auditOptions.AuditSummaryTableName}";

            summaryTable = summaryTable.ToUpperInvariant();

            var cmdString = new StringBuilder();
            cmdString.Append(
                $"INSERT INTO {summaryTable} (ID, TABLE_NAME, INSERTED, UPDATED, DELETED)");
            cmdString.Append(" VALUES (:Id, :TableName, :Inserted, :Updated, :Deleted)");

            await using var connection = (await _connectionProvider.GetConnectionAsync()) as OracleConnection;
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            await using var cmd = new OracleCommand(cmdString.ToString(), connection);
            OracleTransaction transaction = null;
            try
            {
                transaction = cmd.Connection.BeginTransaction();
                // The parameters are created once without values, and each loop pass reassigns
                // their values before re-executing the same command.
                cmd.Parameters.Add("Id", OracleDbType.Int32);
                cmd.Parameters.Add("TableName", OracleDbType.Varchar2);
                cmd.Parameters.Add("Inserted", OracleDbType.Int32);
                cmd.Parameters.Add("Updated", OracleDbType.Int32);
                cmd.Parameters.Add("Deleted", OracleDbType.Int32);
                cmd.BindByName = true;
                foreach (var item in deploymentSummary.TableOrderedList)
                {
                    cmd.Parameters["Id"].Value = auditOptions.AuditHistoryId;
                    cmd.Parameters["TableName"].Value = item.TableName;
                    cmd.Parameters["Inserted"].Value = item.Inserted;
                    cmd.Parameters["Updated"].Value = item.Updated;
                    cmd.Parameters["Deleted"].Value = item.Deleted;
                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch (Exception e)
            {
                transaction?.Rollback();
                throw;
            }
        }
        catch (Exception e)
        {
            // Failures are logged and swallowed here too, under the same message as the log-output
            // update.
            _logger.LogError(e, "Failed to update audit record with log output");
        }
    }

    /// <summary>
    /// Writes each stored script of one run to outputDirectory/Category/Name, writes manifest.mf
    /// beside them and returns the manifest it built.
    /// </summary>
    public override async Task<Manifest> ExtractCompensationRecords(string outputDirectory, IAuditOptions auditOptions)
    {
        var reversalTable = string.IsNullOrWhiteSpace(auditOptions.AuditSchema)
            ? auditOptions.AuditReversalTableName
            : $"{auditOptions.AuditSchema}.{auditOptions.AuditReversalTableName}";

        reversalTable = reversalTable.ToUpperInvariant();

        var mf = new Manifest();

        try
        {
            using var connection = await _connectionProvider.GetConnectionAsync();
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            var historyTable = string.IsNullOrWhiteSpace(auditOptions.AuditSchema)
                ? auditOptions.AuditHistoryTableName
                : $"{auditOptions.AuditSchema}.{auditOptions.AuditHistoryTableName}";
            historyTable = historyTable.ToUpperInvariant();
            // Stays -1 when the lookup finds no run, and the script query then runs with ID -1.
            var historyId = -1;

            // With no ID, or an ID of 0, picks the highest history ID for WorkItem that has at
            // least one reversal row, since the inner join drops runs without one; VersionNumber 0
            // means any version.
            if (auditOptions.AuditHistoryId == null || auditOptions.AuditHistoryId == 0)
            {
                var sql = new StringBuilder("SELECT H.ID, H.WORK_ITEM, H.VERSION, H.ARTIFACT FROM " +
                                            historyTable +
                                            " H ");
                sql.Append("INNER JOIN " + reversalTable +
                           " R ON H.ID = R.ID ");
                sql.Append("WHERE H.WORK_ITEM = :WorkItem ");
                if (auditOptions.VersionNumber != 0)
                {
                    sql.Append("AND H.VERSION = :Version ");
                }

                sql.Append("ORDER BY H.ID DESC ");
                sql.Append("FETCH NEXT 1 ROWS ONLY");

                // BindByName is not set on this command, so binding is positional; WorkItem then
                // the optional Version are added in the same order they appear in the SQL.
                using (var cmd = new OracleCommand(sql.ToString(), connection as OracleConnection))
                {
                    cmd.Parameters.Add("WorkItem", OracleDbType.Varchar2, 50).Value = auditOptions.WorkItem;
                    if (auditOptions.VersionNumber != 0)
                    {
                        cmd.Parameters.Add("Version", OracleDbType.Int32).Value = auditOptions.VersionNumber;
                    }

                    using var reader = await cmd.ExecuteReaderAsync();
                    if (reader.Read())
                    {
                        historyId = reader.GetInt32(reader.GetOrdinal("ID"));
                        // The found values are written back into auditOptions so the caller learns
                        // which run was extracted.
                        auditOptions.AuditHistoryId = historyId;
                        auditOptions.WorkItem = reader.GetString(reader.GetOrdinal("WORK_ITEM"));
                        auditOptions.VersionNumber = reader.GetInt32(reader.GetOrdinal("VERSION"));
                        auditOptions.ArtifactName = reader.GetString(reader.GetOrdinal("ARTIFACT"));
                    }
                }

                _logger.LogInformation("Using AuditHistoryId {AuditHistoryId} for Work Item {WorkItem}", historyId, auditOptions.WorkItem);
            }
            else
            {
                // A given ID is used as is; if no history row has it, auditOptions keeps its old
                // values but the scripts are still queried by that ID.
                historyId = auditOptions.AuditHistoryId.Value;
                var sql = $"SELECT WORK_ITEM, VERSION, ARTIFACT FROM {historyTable} WHERE ID = :Id";
                using var cmd = new OracleCommand(sql, connection as OracleConnection);
                cmd.Parameters.Add("Id", OracleDbType.Int32).Value = historyId;
                using var reader = await cmd.ExecuteReaderAsync();
                if (reader.Read())
                {
                    auditOptions.WorkItem = reader.GetString(reader.GetOrdinal("WORK_ITEM"));
                    auditOptions.VersionNumber = reader.GetInt32(reader.GetOrdinal("VERSION"));
                    auditOptions.ArtifactName = reader.GetString(reader.GetOrdinal("ARTIFACT"));
                }
            }

            var selectSql =
                $"SELECT CATEGORY, NAME, SCRIPT FROM {reversalTable} WHERE ID = :Id ORDER BY SEQUENCE ASC";
            await using var scriptCmd = new OracleCommand(selectSql, connection as OracleConnection);
            scriptCmd.Parameters.Add("Id", OracleDbType.Int32).Value = historyId;
            scriptCmd.BindByName = true;

            // Fill loads every row at once; the indexes below follow the SELECT order CATEGORY,
            // NAME, SCRIPT, with the BLOB arriving as a byte array.
            var ds = new DataSet();
            using (var adapter = new OracleDataAdapter(scriptCmd))
            {
                adapter.Fill(ds);
            }

            foreach (DataRow row in (ds.Tables[0].Rows))
            {
                var compressedBytes = row[2] as byte[];
                // Rows with a null or empty script are skipped and left out of the manifest.
                if ((compressedBytes == null) || (compressedBytes.Length == 0))
                {
                    continue;
                }

                var mfi = new ManifestItem();
                mfi.Category = row[0].ToString();
                mfi.FileName = row[1].ToString();
                mf.ManifestItems.Add(mfi);

                // The category and file name come from the table; the subfolder is created when
                // missing, and File.WriteAllTextAsync overwrites any existing file.
                var path = Path.Combine(outputDirectory, mfi.Category);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var filePath = Path.Combine(path, mfi.FileName);
                await File.WriteAllTextAsync(filePath, StringCompressor.Unzip(compressedBytes));
            }

            // The manifest file is written even when no scripts were extracted, holding whatever
            // mf.ToString() gives for an empty item list.
            await File.WriteAllTextAsync(Path.Combine(outputDirectory, "manifest.mf"), mf.ToString());
        }
        catch (Exception e)
        {
            // Logs without the exception object and rethrows, so the caller gets the original
            // error.
            _logger.LogError("Failed to extract compensation files");
            throw;
        }

        return mf;
    }
}
