/*
 * Records deployment audit data in SQL Server tables and reads reversal scripts back out.
 * CreateTables makes the history, reversal and summary tables. CreateAuditHistoryRecord inserts a
 * history row and returns its identity. The reversal, summary and log-update writes key their rows
 * on options.AuditHistoryId, which is the ID column of that history row.
 * ExtractCompensationRecords later finds a history row, decompresses its reversal scripts in
 * sequence order into files and returns a manifest of them. Every table name is built by
 * GetMicrosoftQualifiedTableName from the same options, and each write runs between begin and
 * commit on an SMO ServerConnection, rolling back on failure.
 */
using EldeTia.Common.Logging;
using EldeTia.Common.Model;
using EldeTia.Common.Utils;
using EldeTia.Database.Audit;
using EldeTia.Foundation.Database;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace EldeTia.SqlServer.Audit
{
    /// <summary>
    /// Holds no state besides the connection provider and the logger, so each method takes its own
    /// connection from the provider and disposes it through a using declaration when it returns.
    /// </summary>
    public class MicrosoftAuditService : IAuditService
    {
        private readonly MicrosoftConnectionProvider _microsoftConnectionProvider;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public MicrosoftAuditService(MicrosoftConnectionProvider microsoftConnectionProvider)
        {
            _microsoftConnectionProvider = microsoftConnectionProvider;
        }

        /// <summary>
        /// Fetches a provider connection and requires the SqlClient type, because the callers use
        /// SqlConnection members such as ScriptingConnection and typed SqlDbType parameters; any
        /// other type, or null, raises InvalidOperationException naming what was received.
        /// </summary>
        private async Task<SqlConnection> GetSqlConnectionAsync()
        {
            var connection = await _microsoftConnectionProvider.GetConnectionAsync();
            if (connection is not SqlConnection sqlConnection)
            {
                throw new InvalidOperationException(
                    $"Expected a SqlConnection from the SQL Server connection provider, got {connection?.GetType().FullName ?? "null"}.");
            }
            return sqlConnection;
        }

        /// <summary>
        /// Returns [database.]schema.TABLE for direct use in SQL text. Each supplied identifier
        /// goes through MicrosoftIdentifier.Validate first, because the result is concatenated
        /// rather than parameterised, and only the table name is upper-cased. Example: table
        /// "audit_history", AuditDatabase "Ops" and a blank schema give "Ops.dbo.AUDIT_HISTORY"; no
        /// database and schema "audit" give "audit.AUDIT_HISTORY"; neither gives "AUDIT_HISTORY".
        /// </summary>
        private static string GetMicrosoftQualifiedTableName(string tableName, IAuditOptions options)
        {
            MicrosoftIdentifier.Validate(tableName, "tableName");
            var schema = options.AuditSchema;
            if (!string.IsNullOrWhiteSpace(options.AuditDatabase))
            {
                MicrosoftIdentifier.Validate(options.AuditDatabase, nameof(options.AuditDatabase));
                // A three-part name needs a schema between database and table, so dbo is filled in
                // when only the database is given.
                if (string.IsNullOrWhiteSpace(schema))
                {
                    schema = "dbo";
                }
                else
                {
                    MicrosoftIdentifier.Validate(schema, nameof(options.AuditSchema));
                }
                schema = options.AuditDatabase.Trim() + "." + schema.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(schema))
            {
                MicrosoftIdentifier.Validate(schema, nameof(options.AuditSchema));
            }
            if (!string.IsNullOrWhiteSpace(schema))
            {
                return schema + "." + tableName.ToUpperInvariant();
            }
            return tableName.ToUpperInvariant();
        }

        /// <summary>
        /// Creates the three audit tables if they are absent. Each statement is guarded by
        /// OBJECT_ID(..., 'U') IS NULL, so running it again against existing tables does nothing.
        /// Only table names are qualified; constraint names come from the raw option names,
        /// upper-cased and trimmed, so "audit_history" yields AUDIT_HISTORY_PK.
        /// </summary>
        public async Task CreateTables(IAuditOptions options)
        {
            var historyTable = GetMicrosoftQualifiedTableName(options.AuditHistoryTableName, options);
            var reversalTable = GetMicrosoftQualifiedTableName(options.AuditReversalTableName, options);
            var summaryTable = GetMicrosoftQualifiedTableName(options.AuditSummaryTableName, options);

            using var connection = await _microsoftConnectionProvider.GetConnectionAsync();
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // ID is the identity that CreateAuditHistoryRecord returns; END_TIME, LOG_OUTPUT and
            // STATUS stay NULL until UpdateAuditRecordWithLogOutput fills them.
            var sqlCreateAuditHistoryTable = $@"
                IF OBJECT_ID(N'{historyTable}', N'U') IS NULL
                BEGIN
                    CREATE TABLE {historyTable} (
                        ID INT IDENTITY(1,1) NOT NULL,
                        WORK_ITEM VARCHAR(50) NOT NULL,
                        VERSION INT NOT NULL,
                        ARTIFACT VARCHAR(50) NOT NULL,
                        START_TIME DATETIME NOT NULL,
                        END_TIME DATETIME NULL,
                        LOG_OUTPUT VARBINARY(MAX) NULL,
                        REVERSAL_ID INT NULL,
                        STATUS CHAR(1) NULL,
                        CONSTRAINT {options.AuditHistoryTableName.ToUpperInvariant().Trim()}_PK PRIMARY KEY CLUSTERED (ID ASC)
                    )
                END;
                ";

            // Keyed on (ID, SEQUENCE), so one history row can own many scripts but each sequence
            // number only once; the cascade removes them when the history row is deleted.
            var sqlCreateAuditReversalTable = $@"
                IF OBJECT_ID(N'{reversalTable}', N'U') IS NULL
                BEGIN
                    CREATE TABLE {reversalTable} (
                        ID INT NOT NULL,
                        SEQUENCE INT NOT NULL,
                        CATEGORY VARCHAR(100) NOT NULL,
                        NAME VARCHAR(100) NOT NULL,
                        SCRIPT VARBINARY(MAX) NULL,
                        CONSTRAINT {options.AuditReversalTableName.ToUpperInvariant().Trim()}_PK 
                            PRIMARY KEY CLUSTERED (ID ASC, SEQUENCE ASC),
                        CONSTRAINT {options.AuditReversalTableName.ToUpperInvariant().Trim()}_FK1
		                    FOREIGN KEY (ID)
		                    REFERENCES {historyTable} (ID)
		                    ON DELETE CASCADE
                    )
                END;
                ";

            // Holds one row per table name per history ID with inserted, updated and deleted
            // counts, and also cascades from the history row.
            var sqlCreateAuditSummaryTable = $@"
                IF OBJECT_ID(N'{summaryTable}', N'U') IS NULL
                BEGIN
                    CREATE TABLE {summaryTable} (
                        ID INT NOT NULL,
	                    TABLE_NAME VARCHAR(255) NOT NULL,
	                    INSERTED INT NOT NULL,
	                    UPDATED INT NOT NULL,
	                    DELETED INT NOT NULL,
                        CONSTRAINT {options.AuditSummaryTableName.ToUpperInvariant().Trim()}_PK 
                            PRIMARY KEY CLUSTERED (ID ASC, TABLE_NAME ASC),
		                CONSTRAINT {options.AuditSummaryTableName.ToUpperInvariant().Trim()}_FK1 FOREIGN KEY (ID)
		                    REFERENCES {historyTable} (ID)
		                    ON DELETE CASCADE
                    )
                END;
                ";

            var sqlConnection = ((SqlConnection)connection);
            var serverConnection = sqlConnection.ScriptingConnection();
            var smo = new Server(serverConnection);
            try
            {
                // History must be created first, because the reversal and summary statements
                // declare foreign keys that reference it.
                smo.ConnectionContext.BeginTransaction();

                using var cmdHistory = sqlConnection.Command(sqlCreateAuditHistoryTable);
                await cmdHistory.ExecuteNonQueryAsync();

                using var cmdReversal = sqlConnection.Command(sqlCreateAuditReversalTable);
                await cmdReversal.ExecuteNonQueryAsync();

                using var cmdSummary = sqlConnection.Command(sqlCreateAuditSummaryTable);
                await cmdSummary.ExecuteNonQueryAsync();

                smo.ConnectionContext.CommitTransaction();
            }
            catch (Exception)
            {
                // Any failure rolls back and rethrows, so the caller receives the original
                // exception.
                smo.ConnectionContext.RollBackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Create an audit record
        /// </summary>
        /// <returns>Audit id</returns>
        public async Task<int> CreateAuditHistoryRecord(string workItem, IAuditOptions options)
        {
            // Inserts the start-of-work row; START_TIME comes from the server clock through
            // GETDATE(), not from the client.
            var historyTable = GetMicrosoftQualifiedTableName(options.AuditHistoryTableName, options);

            using var connection = await _microsoftConnectionProvider.GetConnectionAsync();
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            var insertSql = "INSERT INTO " + historyTable + " " +
                "(WORK_ITEM, ARTIFACT, VERSION, START_TIME, REVERSAL_ID) " +
                "OUTPUT INSERTED.ID " +
                "VALUES (@WorkItem, @Artifact, @Version, GETDATE(), @ReversalId)";

            var serverConnection = ((SqlConnection)connection).ScriptingConnection();
            var server = new Server(serverConnection);

            using var cmd = ((SqlConnection)connection).Command(insertSql);
            try
            {
                server.ConnectionContext.BeginTransaction();

                cmd.Parameters.Add("@WorkItem", SqlDbType.VarChar, 50).Value = workItem;
                cmd.Parameters.Add("@Artifact", SqlDbType.VarChar, 50).Value = options.ArtifactName;
                cmd.Parameters.Add("@Version", SqlDbType.Int).Value = options.VersionNumber;
                // A reversal id of zero or less is stored as NULL, so only positive values ever
                // reach REVERSAL_ID.
                cmd.Parameters.Add(new SqlParameter("@ReversalId", options.AuditReversalId > 0
                    ? options.AuditReversalId
                    : DBNull.Value));

                // OUTPUT INSERTED.ID makes the insert return a one-row result, so ExecuteScalar
                // yields the new identity, which is converted to int.
                var id = Convert.ToInt32(cmd.ExecuteScalar());

                server.ConnectionContext.CommitTransaction();

                return id;
            }
            catch (Exception)
            {
                server.ConnectionContext.RollBackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Create an audit record for a compensation archive
        /// </summary>        
        public async Task CreateAuditReversalRecord(string filepath, int sequence, string category, IAuditOptions options)
        {
            // Stores the file only when auditing is enabled, a reversal table is named and
            // AuditHistoryId is not negative. Otherwise it returns without error: it logs for the
            // last two cases, and it returns silently when auditing is disabled.
            var fileInfo = new FileInfo(filepath);
            if (options.AuditEnabled)
            {
                if (string.IsNullOrWhiteSpace(options.AuditReversalTableName))
                {
                    _logger.LogInformation("Ignoring audit of reversal script " + fileInfo.Name + " as reversal table not specified");
                    return;
                }
                // Identity values start at 1, so a negative id cannot match the history row that
                // the reversal table's foreign key requires.
                if (options.AuditHistoryId < 0)
                {
                    _logger.LogInformation($"Invalid audit id {options.AuditHistoryId}, compensation file ignored for file '{fileInfo.Name}'");
                    return;
                }
                // Insert as new compensation file
                await CreateAuditReversalRecord(fileInfo, sequence, category, options);
                return;
            }
        }

        /// <summary>
        /// Reads the script as UTF-8, compresses it with StringCompressor.Zip and inserts it under
        /// the current AuditHistoryId with the given sequence. ExtractCompensationRecords reverses
        /// this with StringCompressor.Unzip. Reusing a sequence number for the same id violates the
        /// (ID, SEQUENCE) key and rolls back.
        /// </summary>
        private async Task CreateAuditReversalRecord(FileInfo fileInfo, int sequence, string category, IAuditOptions options)
        {
            var reversalTable = GetMicrosoftQualifiedTableName(options.AuditReversalTableName, options);

            try
            {
                // Insert the compensation file into the audit table
                var originalContent = File.ReadAllText(fileInfo.FullName, Encoding.UTF8);
                var outputZip = StringCompressor.Zip(originalContent);

                var cmdString = new StringBuilder();
                cmdString.Append($"INSERT INTO {reversalTable} (ID, SEQUENCE, CATEGORY, NAME, SCRIPT) ");
                cmdString.Append("VALUES (@Id, @Sequence, @Category, @Name, @Script)");

                using var connection = await GetSqlConnectionAsync();
                var serverConnection = connection.ScriptingConnection();
                var server = new Server(serverConnection);
                using var cmd = connection.Command(cmdString.ToString());
                try
                {
                    server.ConnectionContext.BeginTransaction();

                    cmd.Parameters.Add("@Id", SqlDbType.Int).Value = options.AuditHistoryId;
                    cmd.Parameters.Add("@Sequence", SqlDbType.Int).Value = sequence;
                    cmd.Parameters.Add("@Category", SqlDbType.NVarChar).Value = category;
                    cmd.Parameters.Add("@Name", SqlDbType.NVarChar).Value = fileInfo.Name;
                    // A size of -1 maps to VARBINARY(MAX), matching the SCRIPT column, so large
                    // compressed scripts are not cut short.
                    cmd.Parameters.Add("@Script", SqlDbType.VarBinary, -1).Value = outputZip;
                    cmd.ExecuteNonQuery();

                    server.ConnectionContext.CommitTransaction();
                }
                catch (Exception)
                {
                    server.ConnectionContext.RollBackTransaction();
                    throw;
                }                
            }
            catch (Exception ex)
            {
                // Read, compression and database errors are all logged with the file name and then
                // rethrown.
                _logger.LogError(ex, "Failed to write compensation record for script '" + fileInfo.Name + "'");
                throw;
            }
        }

        /// <summary>
        /// Closes the history row: it stores the log bytes, sets END_TIME to server time, and sets
        /// STATUS to 'F' when hasErrors is true or 'S' otherwise. If AuditHistoryId matches no row,
        /// the update changes nothing and raises no error.
        /// </summary>
        public async Task UpdateAuditRecordWithLogOutput(byte[] logOutput, bool hasErrors, IAuditOptions options)
        {
            try
            {
                var historyTable = GetMicrosoftQualifiedTableName(options.AuditHistoryTableName, options);

                using var connection = await GetSqlConnectionAsync();
                var serverConnection = connection.ScriptingConnection();
                var server = new Server(serverConnection);
                using var cmd = connection.Command(
                    "UPDATE " + historyTable + " SET "
                    + "LOG_OUTPUT = @LogOutput, "
                    + "STATUS = @Status, "
                    + "END_TIME = GETDATE() "
                    + "WHERE ID = @Id");
                try
                {
                    server.ConnectionContext.BeginTransaction();

                    cmd.Parameters.Add("@Id", SqlDbType.Int).Value = options.AuditHistoryId;
                    cmd.Parameters.Add("@LogOutput", SqlDbType.VarBinary, -1).Value = logOutput;
                    cmd.Parameters.Add("@Status", SqlDbType.Char).Value = hasErrors ? 'F' : 'S';
                    cmd.ExecuteNonQuery();

                    server.ConnectionContext.CommitTransaction();
                }
                catch (Exception)
                {
                    server.ConnectionContext.RollBackTransaction();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged but not rethrown, so the caller carries on without seeing
                // the exception.
                _logger.LogError(ex, "Failed to update audit record with log output");
            }
        }

        /// <summary>
        /// Writes one summary row per entry of deploymentSummary.TableOrderedList under the current
        /// history id, in list order, inside a single transaction.
        /// </summary>
        public async Task CreateDeploymentSummary(DeploymentSummary deploymentSummary, IAuditOptions options)
        {
            if (string.IsNullOrWhiteSpace(options.AuditSummaryTableName))
            {
                _logger.LogDebug("Ignoring audit as summary table not specified");
                return;
            }
            // Uses the same negative-id guard as the reversal path, but logs at debug level.
            if (options.AuditHistoryId < 0)
            {
                _logger.LogDebug("Auditing not enabled, log summary will not be stored");
                return;
            }

            try
            {
                var summaryTable = GetMicrosoftQualifiedTableName(options.AuditSummaryTableName, options);

                using var connection = await GetSqlConnectionAsync();
                var serverConnection = connection.ScriptingConnection();
                var server = new Server(serverConnection);

                var cmdString = new StringBuilder();
                cmdString.Append($"INSERT INTO {summaryTable} ([ID], [TABLE_NAME], [INSERTED], [UPDATED], [DELETED])");
                cmdString.Append(" VALUES (@Id, @TableName, @Inserted, @Updated, @Deleted)");

                using var cmd = connection.Command(cmdString.ToString());
                try
                {
                    server.ConnectionContext.BeginTransaction();

                    // Parameters are declared once and only their values change for each item, so
                    // the same command is reused for every row.
                    cmd.Parameters.Add("@Id", SqlDbType.Int);
                    cmd.Parameters.Add("@TableName", SqlDbType.NVarChar);
                    cmd.Parameters.Add("@Inserted", SqlDbType.Int);
                    cmd.Parameters.Add("@Updated", SqlDbType.Int);
                    cmd.Parameters.Add("@Deleted", SqlDbType.Int);

                    // Two entries with the same table name break the (ID, TABLE_NAME) key, and the
                    // rollback then discards every row already written in this call. An empty list
                    // begins and commits without inserting anything.
                    foreach (var summaryItem in deploymentSummary.TableOrderedList)
                    {
                        cmd.Parameters["@Id"].Value = options.AuditHistoryId;
                        cmd.Parameters["@TableName"].Value = summaryItem.TableName;
                        cmd.Parameters["@Inserted"].Value = summaryItem.Inserted;
                        cmd.Parameters["@Updated"].Value = summaryItem.Updated;
                        cmd.Parameters["@Deleted"].Value = summaryItem.Deleted;
                        cmd.ExecuteNonQuery();
                    }

                    server.ConnectionContext.CommitTransaction();
                }
                catch (Exception)
                {
                    server.ConnectionContext.RollBackTransaction();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // As with the log update, errors are logged and not rethrown.
                _logger.LogError(ex, "Failed to update audit record with log output");
            }
        }

        /// <summary>
        /// Rebuilds compensation files from the reversal table under outputDirectory and returns a
        /// manifest listing them in sequence order. It also writes the resolved history id, work
        /// item, version and artifact name back into options.
        /// </summary>
        public async Task<Manifest> ExtractCompensationRecords(string outputDirectory, IAuditOptions options)
        {
            var reversalTable = GetMicrosoftQualifiedTableName(options.AuditReversalTableName, options);
            var manifest = new Manifest();
            try
            {
                using var connection = await _microsoftConnectionProvider.GetConnectionAsync();
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                var historyTable = GetMicrosoftQualifiedTableName(options.AuditHistoryTableName, options);

                // If we weren't given an id, find the work item and version
                int historyId = -1;
                // With no id, it picks the highest-ID history row for options.WorkItem that has at
                // least one reversal row, since the INNER JOIN drops rows without scripts. A
                // VersionNumber of 0 leaves the version unfiltered.
                if (options.AuditHistoryId == null || options.AuditHistoryId == 0)
                {
                    var cmdString = new StringBuilder(
                        "SELECT TOP 1 H.[ID], H.[WORK_ITEM], H.[VERSION], H.[ARTIFACT] FROM " + historyTable + " H ");
                    cmdString.Append($"INNER JOIN {reversalTable} R ON R.[ID] = H.[ID] ");
                    cmdString.Append("WHERE H.[WORK_ITEM] = @WorkItem ");
                    if (options.VersionNumber != 0)
                    {
                        cmdString.Append("AND H.[VERSION] = @Version ");
                    }
                    cmdString.Append("ORDER BY H.[ID] DESC");

                    using var cmd = ((SqlConnection)connection).Command(cmdString.ToString());
                    cmd.Parameters.Add("WorkItem", SqlDbType.VarChar).Value = options.WorkItem;
                    if (options.VersionNumber != 0)
                    {
                        cmd.Parameters.Add("Version", SqlDbType.Int).Value = options.VersionNumber;
                    }
                    using var reader = await cmd.ExecuteReaderAsync();
                    // Example: if history rows 4 and 9 both have reversal rows for the work item,
                    // ORDER BY ID DESC with TOP 1 reads row 9 and copies its metadata into
                    // options.
                    if (reader.Read())
                    {
                        historyId = reader.GetInt32(reader.GetOrdinal("ID"));
                        options.AuditHistoryId = historyId;
                        options.WorkItem = reader.GetString(reader.GetOrdinal("WORK_ITEM"));
                        options.VersionNumber = reader.GetInt32(reader.GetOrdinal("VERSION"));
                        options.ArtifactName = reader.GetString(reader.GetOrdinal("ARTIFACT"));
                    }
                    _logger.LogInformation(
                        "Using AuditHistoryId {AuditHistoryId} for Work Item {WorkItem}",
                        historyId, options.WorkItem);
                    // If nothing matched, historyId is still -1 and is written back; the reversal
                    // query then finds no rows and an empty manifest is returned.
                    options.AuditHistoryId = historyId;
                }
                else
                {
                    // An explicit id is used as given; if no history row has it, options keep
                    // their current metadata and extraction still runs against that id.
                    historyId = options.AuditHistoryId.Value;
                    // Fetch metadata for the given id
                    var cmdString = new StringBuilder(
                        "SELECT [WORK_ITEM], [VERSION], [ARTIFACT] FROM " + historyTable + " WHERE ID = @Id");

                    using var cmd = ((SqlConnection)connection).Command(cmdString.ToString());
                    cmd.Parameters.Add("Id", SqlDbType.Int).Value = historyId;
                    using var reader = await cmd.ExecuteReaderAsync();
                    if (reader.Read())
                    {
                        options.WorkItem = reader.GetString(reader.GetOrdinal("WORK_ITEM"));
                        options.VersionNumber = reader.GetInt32(reader.GetOrdinal("VERSION"));
                        options.ArtifactName = reader.GetString(reader.GetOrdinal("ARTIFACT"));
                    }
                }

                // Read the audit records back ordered by sequence and recreate the compensation files
                using var cmd2 = ((SqlConnection)connection)
                    .Command("SELECT [CATEGORY], [NAME], [SCRIPT] FROM " + reversalTable + " WHERE ID = @Id ORDER BY [SEQUENCE] ASC");
                cmd2.Parameters.Add("Id", SqlDbType.Int).Value = historyId;

                var ds = new DataSet();
                // Fill reads every row into the DataSet before any file is written.
                using (var da = new SqlDataAdapter(cmd2))
                {
                    da.Fill(ds);
                }

                // Column positions follow the SELECT list: 0 is CATEGORY, 1 is NAME and 2 is
                // SCRIPT.
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // A NULL SCRIPT arrives as DBNull rather than byte[], so it is skipped along
                    // with empty blobs, and no manifest entry is made.
                    if (row[2] is not byte[] binaryContent || binaryContent.Length == 0)
                    {
                        continue;
                    }

                    var rawCategory = row[0]?.ToString();
                    var rawName = row[1]?.ToString();
                    // DBNull.ToString() returns an empty string, so a NULL category or name also
                    // skips the row.
                    if (string.IsNullOrEmpty(rawCategory) || string.IsNullOrEmpty(rawName))
                    {
                        continue;
                    }

                    var category = rawCategory;
                    var name = rawName;
                    // The entry is added before its file is written, so a write failure propagates
                    // out of the method and the manifest is not returned.
                    manifest.ManifestItems.Add(new ManifestItem { Category = category, FileName = name });

                    var path = CompensationFile.PathFor(outputDirectory, category, name);
                    // Creates any missing folders on the path; File.WriteAllText then replaces any
                    // existing file with the same name.
                    Directory.CreateDirectory(Path.GetDirectoryName(path) ?? outputDirectory);
                    File.WriteAllText(path, StringCompressor.Unzip(binaryContent));
                }
            }
            catch (Exception)
            {
                // Logged without the exception details and rethrown to the caller.
                _logger.LogError("Failed to extract compensation files");
                throw;
            }
            return manifest;
        }
    }
}
