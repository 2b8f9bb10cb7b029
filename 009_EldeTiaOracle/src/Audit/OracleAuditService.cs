/*
 * Records deployment audit data in Oracle and reads reversal scripts back out.
 * CreateAuditHistoryRecord inserts a history row and returns its generated ID. The other writes
 * key their rows by auditOptions.AuditHistoryId, so that property must hold the returned ID before
 * they run: compressed reversal scripts, per-table row counts, and the final log output with its
 * status. ExtractCompensationRecords resolves a history ID, decompresses that ID's scripts into
 * category subdirectories and returns a manifest of them. Each method takes its own connection
 * from the provider and opens it if needed. Writes run in a transaction that is rolled back before
 * the exception is rethrown.
 */
using System.Data;
using System.Text;
using Microsoft.Extensions.Logging;

using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.Database.Audit;
using EldeTia.Database.Exceptions;
using EldeTia.Foundation.Database;
using EldeTia.Common.Model;

namespace EldeTia.Oracle.Audit;

public class OracleAuditService : OracleAuditServiceBase
{
    /// <summary>
    /// Supplies the connection for each call; every method disposes the connection it receives when
    /// it finishes.
    /// </summary>
    private readonly IOracleConnectionProvider _connectionProvider;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    
    public OracleAuditService(IOracleConnectionProvider oracleConnectionProvider)
    {        
        _connectionProvider = oracleConnectionProvider;
    }

    /// <summary>
    /// Narrows the provider's connection to OracleConnection, because OracleBlob needs that type.
    /// Any other type throws InvalidOperationException naming the actual type, or "null" when none
    /// was returned.
    /// </summary>
    private async Task<OracleConnection> GetOracleConnectionAsync()
    {
        IDbConnection connection = await _connectionProvider.GetConnectionAsync();

        if (connection is not OracleConnection)
        {
            throw new InvalidOperationException($"Expected an OracleConnection from the Oracle connection provider, got {connection?.GetType().FullName ?? "null"}.");
        }

        return (OracleConnection)connection;
    }

    protected override async Task ExecuteNonQuery(string sql)
    {
        using (IDbConnection connection = await _connectionProvider.GetConnectionAsync())
        {
            // Opens the connection only if it is not already open, so the provider may hand back a
            // connection in either state.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            await using OracleCommand cmd = new OracleCommand(sql, (OracleConnection)connection);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Inserts one history row whose START_TIME comes from the database clock, and returns the ID
    /// the insert generates.
    /// </summary>
    public override async Task<int> CreateAuditHistoryRecord(string workItem, IAuditOptions auditOptions)
    {
        string historyTable = GetQualifiedTableName(auditOptions.AuditSchema, auditOptions.AuditHistoryTableName, nameof(auditOptions.AuditHistoryTableName));

        using (IDbConnection connection = await _connectionProvider.GetConnectionAsync())
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            await using OracleCommand cmd = new OracleCommand($"INSERT INTO {historyTable} (WORK_ITEM, ARTIFACT, VERSION, START_TIME, REVERSAL_ID) VALUES (:WorkItem, :Artifact, :Version, CURRENT_TIMESTAMP, :ReversalId) RETURNING ID INTO :InsertedId", (OracleConnection)connection);

            OracleTransaction? transaction = null;

            try
            {
                transaction = cmd.Connection.BeginTransaction();

                cmd.Parameters.Add("WorkItem", OracleDbType.Varchar2, 50).Value = workItem;
                cmd.Parameters.Add("Artifact", OracleDbType.Varchar2, 50).Value = auditOptions.ArtifactName;
                cmd.Parameters.Add("Version", OracleDbType.Int32).Value = auditOptions.VersionNumber;
                // Without a reversal id, bind DBNull.Value.
                cmd.Parameters.Add(new OracleParameter("ReversalId", auditOptions.AuditReversalId > 0 ? auditOptions.AuditReversalId : DBNull.Value));
                // Receives the generated ID from the RETURNING ID INTO clause; its value is read
                // only after the commit.
                cmd.Parameters.Add(new OracleParameter("InsertedId", OracleDbType.Decimal, ParameterDirection.ReturnValue));
                // ODP.NET binds by position by default; binding by name matches each :placeholder
                // to its parameter regardless of the order they were added.
                cmd.BindByName = true;

                cmd.ExecuteNonQuery();

                transaction.Commit();

                // The ID goes through its string form, so an OracleDecimal 42 becomes "42" and
                // then the int 42.
                return Convert.ToInt32(cmd.Parameters["InsertedId"].Value.ToString());
            }
            catch (Exception)
            {
                // Null-conditional because BeginTransaction itself may throw before transaction is
                // assigned.
                transaction?.Rollback();

                throw;
            }
        }
    }

    /// <summary>
    /// Reads a script file as UTF-8 and compresses it with StringCompressor.Zip. Stores it as a
    /// BLOB under the current history ID and the given sequence. ExtractCompensationRecords later
    /// reads these rows in SEQUENCE order and unzips them.
    /// </summary>
    protected override async Task CreateOracleAuditReversalRecord(FileInfo fileInfo, int sequence, string category, IAuditOptions options)
    {
        string reversalTable = GetQualifiedTableName(options.AuditSchema, options.AuditReversalTableName, nameof(IAuditOptions.AuditReversalTableName));

        try
        {
            string fileContents = await File.ReadAllTextAsync(fileInfo.FullName, Encoding.UTF8);
            byte[] outputZip = StringCompressor.Zip(fileContents);

            StringBuilder cmdString = new StringBuilder();            
            cmdString.Append($"INSERT INTO {reversalTable} (ID, SEQUENCE, CATEGORY, NAME, SCRIPT) ");
            cmdString.Append("VALUES (:Id, :Sequence, :Category, :Name, :Script)");

            await using var connection = await GetOracleConnectionAsync();

            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            await using OracleCommand cmd = new OracleCommand(cmdString.ToString(), connection);
            
            OracleTransaction? transaction = null;

            try
            {
                // Builds a temporary blob holding the compressed bytes before the transaction
                // starts; the blob is then bound as the SCRIPT value.
                OracleBlob oracleBlob = new OracleBlob(connection);
                await oracleBlob.WriteAsync(outputZip);

                transaction = cmd.Connection.BeginTransaction();

                cmd.Parameters.Add("Id", OracleDbType.Int32).Value = options.AuditHistoryId;
                cmd.Parameters.Add("Sequence", OracleDbType.Int32).Value = sequence;
                cmd.Parameters.Add("Category", OracleDbType.Varchar2).Value = category;
                cmd.Parameters.Add("Name", OracleDbType.Varchar2).Value = fileInfo.Name;
                cmd.Parameters.Add("Script", OracleDbType.Blob).Value = oracleBlob;
                cmd.BindByName = true;

                cmd.ExecuteNonQuery();

                transaction.Commit();
            }
            catch (Exception)
            {
                transaction?.Rollback();

                throw;
            }
        }
        catch (Exception ex)
        {
            // This outer catch also covers the file read and the compression. It logs the script
            // name and rethrows, so the caller still sees the failure.
            _logger.LogError(ex, $"Failed to write compensation record for script '{fileInfo.Name}'");
            throw;
        }
    }

    /// <summary>
    /// Sets LOG_OUTPUT, STATUS and END_TIME on the history row identified by AuditHistoryId.
    /// Failures are rolled back and logged by the outer catch, which does not rethrow.
    /// </summary>
    protected override async Task UpdateOracleAuditRecordWithLogOutput(byte[] logOutput, bool hasErrors, IAuditOptions auditOptions)
    {
        try
        {
            string historyTable = GetQualifiedTableName(auditOptions.AuditSchema, auditOptions.AuditHistoryTableName, nameof(IAuditOptions.AuditHistoryTableName));
            string cmdString = $"UPDATE {historyTable} SET LOG_OUTPUT = :LogOutput, STATUS = :Status, END_TIME = CURRENT_TIMESTAMP WHERE ID = :Id";

            await using var connection = await GetOracleConnectionAsync();

            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            await using OracleCommand cmd = new OracleCommand(cmdString, connection);
            
            OracleTransaction? transaction = null;

            try
            {
                OracleBlob oracleBlob = new OracleBlob(connection);
                await oracleBlob.WriteAsync(logOutput);

                transaction = cmd.Connection.BeginTransaction();

                cmd.Parameters.Add("Id", OracleDbType.Int32).Value = auditOptions.AuditHistoryId;
                // Status is 'F' when hasErrors is true and 'S' otherwise.
                cmd.Parameters.Add("Status", OracleDbType.Char).Value = hasErrors ? 'F' : 'S';
                cmd.Parameters.Add("LogOutput", OracleDbType.Blob).Value = oracleBlob;
                cmd.BindByName = true;

                cmd.ExecuteNonQuery();

                transaction.Commit();
            }
            catch (Exception)
            {
                transaction?.Rollback();

                throw;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update audit record with log output");
        }
    }

    /// <summary>
    /// Writes one summary row per TableSummary, in TableOrderedList order, inside a single
    /// transaction. An empty list commits with no rows. Failures are logged and not rethrown.
    /// </summary>
    protected override async Task CreateOracleDeploymentSummary(DeploymentSummary deploymentSummary, IAuditOptions auditOptions)
    {
        try
        {
            string summaryTable = GetQualifiedTableName(auditOptions.AuditSchema, auditOptions.AuditSummaryTableName, nameof(IAuditOptions.AuditSummaryTableName));
            StringBuilder cmdString = new StringBuilder();
            cmdString.Append($"INSERT INTO {summaryTable} (ID, TABLE_NAME, INSERTED, UPDATED, DELETED)");
            cmdString.Append(" VALUES (:Id, :TableName, :Inserted, :Updated, :Deleted)");

            await using var connection = await GetOracleConnectionAsync();

            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            await using OracleCommand cmd = new OracleCommand(cmdString.ToString(), connection);
            
            OracleTransaction? transaction = null;

            try
            {
                transaction = cmd.Connection.BeginTransaction();

                // Parameters are declared once and only their values change per row, so one
                // command is reused for every insert.
                cmd.Parameters.Add("Id", OracleDbType.Int32);
                cmd.Parameters.Add("TableName", OracleDbType.Varchar2);
                cmd.Parameters.Add("Inserted", OracleDbType.Int32);
                cmd.Parameters.Add("Updated", OracleDbType.Int32);
                cmd.Parameters.Add("Deleted", OracleDbType.Int32);
                cmd.BindByName = true;

                // If any row fails, the rollback also undoes the rows already inserted in this
                // loop.
                foreach (TableSummary tableSummary in deploymentSummary.TableOrderedList)
                {
                    cmd.Parameters["Id"].Value = auditOptions.AuditHistoryId;
                    cmd.Parameters["TableName"].Value = tableSummary.TableName;
                    cmd.Parameters["Inserted"].Value = tableSummary.Inserted;
                    cmd.Parameters["Updated"].Value = tableSummary.Updated;
                    cmd.Parameters["Deleted"].Value = tableSummary.Deleted;

                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch (Exception)
            {
                transaction?.Rollback();

                throw;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update audit record with log output");
        }
    }

    /// <summary>
    /// Chooses a history ID, fills auditOptions from that history row, then writes each stored
    /// reversal script to outputDirectory/CATEGORY/NAME.
    /// </summary>
    public override async Task<Manifest> ExtractCompensationRecords(string outputDirectory, IAuditOptions auditOptions)
    {
        string reversalTable = GetQualifiedTableName(auditOptions.AuditSchema, auditOptions.AuditReversalTableName, nameof(IAuditOptions.AuditReversalTableName));
        Manifest manifest = new Manifest();

        try
        {
            using (IDbConnection connection = await _connectionProvider.GetConnectionAsync())
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                string historyTable = GetQualifiedTableName(auditOptions.AuditSchema, auditOptions.AuditHistoryTableName, nameof(IAuditOptions.AuditHistoryTableName));
                // Stays -1 when the lookup below finds no row. That value is then logged and used
                // as the ID for the script query.
                int historyId = -1;

                // With no explicit history ID (null or 0), the code finds the latest history row
                // for the work item that has reversal records.
                if (auditOptions.AuditHistoryId is null or 0)
                {
                    // The inner join keeps only histories with at least one reversal row. ORDER BY
                    // ID DESC with FETCH NEXT 1 picks the highest such ID. For example, if IDs 7
                    // and 12 both match, 12 is used.
                    StringBuilder sql = new StringBuilder($"SELECT H.ID, H.WORK_ITEM, H.VERSION, H.ARTIFACT FROM {historyTable} H ");
                    sql.Append($"INNER JOIN {reversalTable} R ON H.ID = R.ID ");
                    sql.Append("WHERE H.WORK_ITEM = :WorkItem ");

                    // A VersionNumber of 0 matches any version, so the filter and its parameter
                    // are added only for a nonzero version.
                    if (auditOptions.VersionNumber != 0)
                    {
                        sql.Append("AND H.VERSION = :Version ");
                    }

                    sql.Append("ORDER BY H.ID DESC ");
                    sql.Append("FETCH NEXT 1 ROWS ONLY");

                    using (OracleCommand cmd = new OracleCommand(sql.ToString(), (OracleConnection)connection))
                    {
                        cmd.Parameters.Add("WorkItem", OracleDbType.Varchar2, 50).Value = auditOptions.WorkItem;

                        if (auditOptions.VersionNumber != 0)
                        {
                            cmd.Parameters.Add("Version", OracleDbType.Int32).Value = auditOptions.VersionNumber;
                        }

                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            if (reader.Read())
                            {
                                historyId = reader.GetInt32(reader.GetOrdinal("ID"));
                                // Writes the resolved values back into auditOptions, so the caller
                                // sees the ID, work item, version and artifact that were actually
                                // used.
                                auditOptions.AuditHistoryId = historyId;
                                auditOptions.WorkItem = reader.GetString(reader.GetOrdinal("WORK_ITEM"));
                                auditOptions.VersionNumber = reader.GetInt32(reader.GetOrdinal("VERSION"));
                                auditOptions.ArtifactName = reader.GetString(reader.GetOrdinal("ARTIFACT"));
                            }
                        }
                    }

                    _logger.LogInformation("Using AuditHistoryId {AuditHistoryId} for Work Item {WorkItem}", historyId, auditOptions.WorkItem);                    
                }
                else
                {
                    // An explicit ID is used as given. If no history row has that ID, the work
                    // item, version and artifact in auditOptions are left unchanged.
                    historyId = (int)auditOptions.AuditHistoryId;

                    string sql = $"SELECT WORK_ITEM, VERSION, ARTIFACT FROM {historyTable} WHERE ID = :Id";

                    using (OracleCommand cmd = new OracleCommand(sql, (OracleConnection)connection))
                    {
                        cmd.Parameters.Add("Id", OracleDbType.Int32).Value = historyId;

                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            if (reader.Read())
                            {
                                auditOptions.WorkItem = reader.GetString(reader.GetOrdinal("WORK_ITEM"));
                                auditOptions.VersionNumber = reader.GetInt32(reader.GetOrdinal("VERSION"));
                                auditOptions.ArtifactName = reader.GetString(reader.GetOrdinal("ARTIFACT"));
                            }
                        }
                    }
                }
                

                // Ordering by SEQUENCE makes the files and manifest items follow the order in
                // which the scripts were recorded.
                string scriptSql = $"SELECT CATEGORY, NAME, SCRIPT FROM {reversalTable} WHERE ID = :Id ORDER BY SEQUENCE ASC";

                await using (OracleCommand cmd = new OracleCommand(scriptSql, (OracleConnection)connection))
                {
                    cmd.Parameters.Add("Id", OracleDbType.Int32).Value = historyId;
                    cmd.BindByName = true;

                    DataSet ds = new DataSet();

                    using (OracleDataAdapter da = new OracleDataAdapter(cmd))
                    {
                        da.Fill(ds);
                    }

                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        // The row indexes 0, 1 and 2 follow the SELECT order CATEGORY, NAME,
                        // SCRIPT. A row with an empty script, category or name is skipped and is
                        // not added to the manifest.
                        byte[] contents = row[2] as byte[] ?? Array.Empty<byte>();
                        if (contents.Length == 0) continue;

                        string category = row[0].ToString() ?? String.Empty;
                        if (category is null || category.Length == 0) continue;
                        string fileName = row[1].ToString() ?? String.Empty;
                        if (fileName is null || fileName.Length == 0) continue;

                        ManifestItem manifestItem = new ManifestItem();
                        manifestItem.Category = category;
                        manifestItem.FileName = fileName;
                        manifest.ManifestItems.Add(manifestItem);

                        // Each category becomes a subdirectory of outputDirectory.
                        // File.WriteAllTextAsync overwrites any existing file with the same name.
                        string path = Path.Combine(outputDirectory, manifestItem.Category);

                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }

                        string filePath = Path.Combine(path, manifestItem.FileName);
                        await File.WriteAllTextAsync(filePath, StringCompressor.Unzip(contents));
                    }
                }
            }            
        }
        catch (Exception)
        {
            // Logs without the exception object, then rethrows it unchanged.
            _logger.LogError("Failed to extract compensation files");
            throw;
        }

        return manifest;
    }
}
