/*
 * Records deployments in SQL Server audit tables and restores their stored reversal scripts.
 * CreateTables builds the history, reversal and summary tables. CreateAuditHistoryRecord inserts a
 * history row and returns its ID. The reversal, summary and log-output methods then write against
 * the ID read from options.AuditHistoryId. ExtractCompensationRecords reads the scripts back to
 * disk and may write the resolved ID, work item, version and artifact into the options. Every
 * method gets a fresh connection from the provider, builds table names through
 * GetMicrosoftQualifiedTableName, and wraps its writes in a transaction begun through an SMO
 * ServerConnection over that same SqlConnection.
 */
using System.Data;
using System.Text;
using EldeTia.Common.Logging;
using EldeTia.Common.Model;
using EldeTia.Common.Utils;
using EldeTia.Database.Audit;
using EldeTia.Foundation.Database;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace EldeTia.SqlServer.Audit
{
    /// <summary>
    /// Holds only the connection provider and a logger; table names, the current history ID and the
    /// deployment details all come from the IAuditOptions passed to each call.
    /// </summary>
    public class MicrosoftAuditService : IAuditService
    {
        /// <summary>
        /// Every method asks it for a new connection and disposes that connection before returning,
        /// so no connection is kept between calls.
        /// </summary>
        private readonly MicrosoftConnectionProvider _microsoftConnectionProvider;

        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public MicrosoftAuditService(MicrosoftConnectionProvider microsoftConnectionProvider)
        {
            _microsoftConnectionProvider = microsoftConnectionProvider;
        }

        /// <summary>
        /// Gets a connection from the provider and narrows it to SqlConnection, which SqlCommand
        /// and ServerConnection require; it does not open the connection or change its state.
        /// </summary>
        private async Task<SqlConnection> GetSqlConnectionAsync()
        {
            System.Data.IDbConnection dbConnection =
                await _microsoftConnectionProvider.GetConnectionAsync();

            // A null connection also fails this pattern, and the message then reports "null"
            // instead of a type name.
            if (dbConnection is not SqlConnection sqlConnection)
            {
                throw new InvalidOperationException(
                    "Expected a SqlConnection from the SQL Server connection provider, got " +
                    $"{dbConnection?.GetType().FullName ?? "null"}.");
            }

            return sqlConnection;
        }

        /// <summary>
        /// Returns a SQL Server table name qualified with the optional audit database and schema.
        /// When an <c>AuditDatabase</c> is given it is joined with the schema (defaulting to <c>dbo</c>),
        /// else the schema alone is used if given, else just the bare table name. The database and
        /// schema are validated as safe SQL Server identifiers since they are interpolated directly
        /// into the generated SQL.
        /// </summary>
        /// <returns>The qualified table name, with the table part in uppercase.</returns>
        private static string GetMicrosoftQualifiedTableName(string tableName,IAuditOptions options)
        {
            //Validate identifiers as they are interpolated into the SQL script.
            MicrosoftIdentifier.Validate(tableName, "tableName");

            // The schema is the starting value: "dbo" with database "AUDITDB" and table "history"
            // gives "AUDITDB.dbo.HISTORY", schema "aud" alone gives "aud.HISTORY", and neither
            // gives "HISTORY".
            string qualifiedTableNamePart = options.AuditSchema;

            if (!string.IsNullOrWhiteSpace(options.AuditDatabase))
            {
                MicrosoftIdentifier.Validate(options.AuditDatabase, nameof(options.AuditDatabase));

                if (string.IsNullOrWhiteSpace(qualifiedTableNamePart))
                {
                    // Defaults to "dbo" so the three-part name is never written as "db..table".
                    qualifiedTableNamePart = "dbo"; // schema mandatory in SQL Server
                }
                else
                {
                    MicrosoftIdentifier.Validate(qualifiedTableNamePart, nameof(options.AuditSchema));
                }

                // Both parts are trimmed only in this branch; the table part is uppercased but
                // never trimmed.
                qualifiedTableNamePart = options.AuditDatabase.Trim() + "." + qualifiedTableNamePart.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(qualifiedTableNamePart))
            {
                MicrosoftIdentifier.Validate(qualifiedTableNamePart, nameof(options.AuditSchema));
            }

            if (!string.IsNullOrWhiteSpace(qualifiedTableNamePart))
            {
                return qualifiedTableNamePart + "." + tableName.ToUpperInvariant();
            }

            return tableName.ToUpperInvariant();
        }

        /// <summary>
        /// Creates the audit history, reversal and summary tables if they do not already exist.
        /// </summary>
        public async Task CreateTables(IAuditOptions options)
        {
             // All three names are built and validated before a connection is requested, so an
             // invalid identifier fails without touching the server.
             string auditHistoryTable = GetMicrosoftQualifiedTableName(options.AuditHistoryTableName, options);
             string auditReversalTable = GetMicrosoftQualifiedTableName(options.AuditReversalTableName, options);
             string auditSummaryTable = GetMicrosoftQualifiedTableName(options.AuditSummaryTableName, options);

            using var connection = await _microsoftConnectionProvider.GetConnectionAsync();
            // The provider may return an already open connection, so Open is called only when it
            // is not.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // OBJECT_ID with type 'U' makes each script idempotent, so calling CreateTables again
            // leaves existing tables and their data unchanged. The constraint name comes from the
            // bare table name, for example "history" gives HISTORY_PK.
            string cmdString = $@"
                IF OBJECT_ID(N'{auditHistoryTable}', N'U') IS NULL
                BEGIN
                    CREATE TABLE {auditHistoryTable} (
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

            // The key (ID, SEQUENCE) lets one history row own many scripts in sequence order. A
            // repeated sequence for the same ID is rejected. ON DELETE CASCADE removes the scripts
            // when their history row is deleted.
            string reversalTableSql = $@"
                IF OBJECT_ID(N'{auditReversalTable}', N'U') IS NULL
                BEGIN
                    CREATE TABLE {auditReversalTable} (
                        ID INT NOT NULL,
                        SEQUENCE INT NOT NULL,
                        CATEGORY VARCHAR(100) NOT NULL,
                        NAME VARCHAR(100) NOT NULL,
                        SCRIPT VARBINARY(MAX) NULL,
                        CONSTRAINT {options.AuditReversalTableName.ToUpperInvariant().Trim()}_PK 
                            PRIMARY KEY CLUSTERED (ID ASC, SEQUENCE ASC),
                        CONSTRAINT {options.AuditReversalTableName.ToUpperInvariant().Trim()}_FK1
		                    FOREIGN KEY (ID)
		                    REFERENCES {auditHistoryTable} (ID)
		                    ON DELETE CASCADE
                    )
                END;
                ";

            // The key (ID, TABLE_NAME) allows one row per table per deployment, so repeating a
            // table name for the same ID violates the key.
            string summaryTableSql = $@"
                IF OBJECT_ID(N'{auditSummaryTable}', N'U') IS NULL
                BEGIN
                    CREATE TABLE {auditSummaryTable} (
                        ID INT NOT NULL,
	                    TABLE_NAME VARCHAR(255) NOT NULL,
	                    INSERTED INT NOT NULL,
	                    UPDATED INT NOT NULL,
	                    DELETED INT NOT NULL,
                        CONSTRAINT {options.AuditSummaryTableName.ToUpperInvariant().Trim()}_PK 
                            PRIMARY KEY CLUSTERED (ID ASC, TABLE_NAME ASC),
		                CONSTRAINT {options.AuditSummaryTableName.ToUpperInvariant().Trim()}_FK1 FOREIGN KEY (ID)
		                    REFERENCES {auditHistoryTable} (ID)
		                    ON DELETE CASCADE
                    )
                END;
                ";

            // The SMO Server wraps the same SqlConnection, so its transaction covers the
            // SqlCommands that run on that session.
            var serverConnection = new ServerConnection((SqlConnection)connection);
            var smo = new Server(serverConnection);
            try
            {
                smo.ConnectionContext.BeginTransaction();
                // The history table is created first because the reversal and summary scripts
                // declare foreign keys that reference it.
                using (var cmd = new SqlCommand(cmdString, (SqlConnection)connection))
                {
                    await cmd.ExecuteNonQueryAsync();
                }
                using (var cmd = new SqlCommand(reversalTableSql, (SqlConnection)connection))
                {
                    await cmd.ExecuteNonQueryAsync();
                }
                using (var cmd = new SqlCommand(summaryTableSql, (SqlConnection)connection))
                {
                    await cmd.ExecuteNonQueryAsync();
                }
                smo.ConnectionContext.CommitTransaction();
            }
            catch (Exception)
            {
                // If any of the three scripts fails, none of the creations are kept, and the
                // original exception is rethrown.
                smo.ConnectionContext.RollBackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Creates a new audit history record for a deployment and returns its identifier.
        /// </summary>
        public async Task<int> CreateAuditHistoryRecord(string workItem, IAuditOptions options)
        {
            string auditHistoryTable = GetMicrosoftQualifiedTableName(options.AuditHistoryTableName, options);

            using (var connection = await _microsoftConnectionProvider.GetConnectionAsync())
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                // OUTPUT INSERTED.ID returns the new identity in the same statement, and
                // ExecuteScalar reads it. START_TIME comes from the server clock. END_TIME,
                // LOG_OUTPUT and STATUS stay NULL until UpdateAuditRecordWithLogOutput runs.
                string cmdString =
                    $"INSERT INTO {auditHistoryTable} (WORK_ITEM, ARTIFACT, VERSION, START_TIME, REVERSAL_ID) OUTPUT INSERTED.ID VALUES (@WorkItem, @Artifact, @Version, GETDATE(), @ReversalId)";

                var serverConnection = new ServerConnection((SqlConnection)connection);
                var smo = new Server(serverConnection);
                using (var cmd = new SqlCommand(cmdString, (SqlConnection)connection))
                {
                    try
                    {
                        smo.ConnectionContext.BeginTransaction();
                        // The size of 50 matches the VARCHAR(50) WORK_ITEM and ARTIFACT columns.
                        cmd.Parameters.Add("@WorkItem", SqlDbType.VarChar, 50).Value = workItem;
                        cmd.Parameters.Add("@Artifact", SqlDbType.VarChar, 50).Value = options.ArtifactName;
                        cmd.Parameters.Add("@Version", SqlDbType.Int).Value = options.VersionNumber;
                        // Only a positive reversal ID is stored: for example 12 is stored as 12,
                        // while 0 or -3 become DBNULL.
                        cmd.Parameters.Add(new SqlParameter("@ReversalId",
                            options.AuditReversalId > 0 ? options.AuditReversalId : DBNull.Value));
                        // The returned value is the new row's ID, which the reversal, summary and
                        // update methods later read from options.AuditHistoryId.
                        int auditHistoryId = Convert.ToInt32(cmd.ExecuteScalar());
                        smo.ConnectionContext.CommitTransaction();
                        return auditHistoryId;
                    }
                    catch (Exception)
                    {
                        smo.ConnectionContext.RollBackTransaction();
                        throw;
                    }
                }
            }
        }
        
        /// <summary>
        /// Writes a compensation (reversal) script record when auditing is enabled.
        /// </summary>
        public async Task CreateAuditReversalRecord(string filepath, int sequence, string category,
            IAuditOptions options)
        {
            // The FileInfo is built before any check so the skip messages can name the file.
            FileInfo fileInfo = new FileInfo(filepath);

            // When auditing is disabled the call returns without logging or writing anything.
            if (options.AuditEnabled)
            {
                if (string.IsNullOrWhiteSpace(options.AuditReversalTableName))
                {
                    _logger.LogInformation(
                        $"Ignoring audit of reversal script {fileInfo.Name} as reversal table not specified");
                    return;
                }

                // A null ID counts as 0 and is not skipped; only a negative ID such as -1 stops
                // the write.
                if ((options.AuditHistoryId ?? 0) < 0)
                {
                    _logger.LogInformation(
                        $"Invalid audit id {options.AuditHistoryId}, compensation file ignored for file '{fileInfo.Name}'");
                    return;
                }

                await CreateAuditReversalRecord(fileInfo, sequence, category, options);
            }
        }

        private async Task CreateAuditReversalRecord(FileInfo fileInfo, int sequence, string category,
            IAuditOptions options)
        {
            string auditReversalTable = GetMicrosoftQualifiedTableName(options.AuditReversalTableName, options);

            try
            {
                // The whole script is read as UTF-8 text and compressed.
                // ExtractCompensationRecords reverses this with StringCompressor.Unzip. A missing
                // or unreadable file throws here and reaches the outer catch.
                byte[] outputZip = StringCompressor.Zip(File.ReadAllText(fileInfo.FullName, encoding: System.Text.Encoding.UTF8));

                var cmdString = new StringBuilder();
                cmdString.Append($"INSERT INTO {auditReversalTable} (ID, SEQUENCE, CATEGORY, NAME, SCRIPT) ");
                cmdString.Append("VALUES (@Id, @Sequence, @Category, @Name, @Script)");

                using (var sqlConnection = await GetSqlConnectionAsync())
                {
                    var serverConnection = new ServerConnection(sqlConnection);
                    var smo = new Server(serverConnection);
                    using (var cmd = new SqlCommand(cmdString.ToString(), sqlConnection))
                    {
                        try
                        {
                            smo.ConnectionContext.BeginTransaction();
                            cmd.Parameters.Add("@Id", SqlDbType.Int).Value = options.AuditHistoryId;
                            cmd.Parameters.Add("@Sequence", SqlDbType.Int).Value = sequence;
                            cmd.Parameters.Add("@Category", SqlDbType.NVarChar).Value = category;
                            cmd.Parameters.Add("@Name", SqlDbType.NVarChar).Value = fileInfo.Name;
                            // A size of -1 maps the parameter to VARBINARY(MAX), matching the
                            // SCRIPT column.
                            cmd.Parameters.Add("@Script", SqlDbType.VarBinary, -1).Value = outputZip;
                            cmd.ExecuteNonQuery();
                            smo.ConnectionContext.CommitTransaction();
                        }
                        catch (Exception)
                        {
                            // The insert is rolled back first; the outer catch then logs the file
                            // name and rethrows, so the caller still receives the exception.
                            smo.ConnectionContext.RollBackTransaction();
                            throw;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // The log entry names the script before the exception is rethrown.
                _logger.LogError(ex, $"Failed to write compensation record for script '{fileInfo.Name}'");
                throw;
            }
        }

        /// <summary>
        /// Updates the record with the log output and status. A status of 'F' indicates
        /// errors, 'S' success. Exceptions are captured and logged rather than rethrown.
        /// </summary>
        public async Task UpdateAuditRecordWithLogOutput(byte[] logOutput,bool hasErrors,IAuditOptions options)
        {
            // The whole body sits inside the try, including building the table name, so an
            // identifier validation failure is also logged and swallowed.
            try
            {
                string auditHistoryTable = GetMicrosoftQualifiedTableName(options.AuditHistoryTableName, options);

                using (var sqlConnection = await GetSqlConnectionAsync())
                {
                    var serverConnection = new ServerConnection(sqlConnection);
                    var smo = new Server(serverConnection);
                    // The row is chosen by options.AuditHistoryId; if no row has that ID, nothing
                    // is updated and no error is raised. END_TIME uses the server clock, like
                    // START_TIME.
                    using (var cmd = new SqlCommand(
                               $"UPDATE {auditHistoryTable} SET LOG_OUTPUT = @LogOutput, STATUS = @Status, END_TIME = GETDATE() WHERE ID = @Id",
                               sqlConnection))
                    {
                        try
                        {
                            smo.ConnectionContext.BeginTransaction();
                            cmd.Parameters.Add("@Id", SqlDbType.Int).Value = options.AuditHistoryId;
                            // A size of -1 maps the parameter to VARBINARY(MAX), matching
                            // LOG_OUTPUT.
                            cmd.Parameters.Add("@LogOutput", SqlDbType.VarBinary, -1).Value =
                                logOutput;
                            // STATUS is CHAR(1): 'F' when hasErrors is true, otherwise 'S'.
                            cmd.Parameters.Add("@Status", SqlDbType.Char).Value = hasErrors ? 'F' : 'S';
                            cmd.ExecuteNonQuery();
                            smo.ConnectionContext.CommitTransaction();
                        }
                        catch (Exception)
                        {
                            smo.ConnectionContext.RollBackTransaction();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller cannot tell that the
                // update failed.
                _logger.LogError(ex, "Failed to update audit record with log output");
            }
        }

        /// <summary>
        /// Writes a deployment summary (insert / update / delete counts per table) against the audit
        /// history record. Exceptions are captured and logged rather than rethrown.
        /// </summary>
        public async Task CreateDeploymentSummary(DeploymentSummary deploymentSummary,IAuditOptions options)
        {
            if (string.IsNullOrWhiteSpace(options.AuditSummaryTableName))
            {
                _logger.LogDebug("Ignoring audit as summary table not specified");
                return;
            }

            // As with reversal records, a null ID counts as 0 and is stored; only a negative ID
            // skips the summary.
            if ((options.AuditHistoryId ?? 0) < 0)
            {
                _logger.LogDebug("Auditing not enabled, log summary will not be stored");
                return;
            }

            try
            {
                string auditSummaryTable = GetMicrosoftQualifiedTableName(options.AuditSummaryTableName, options);

                using (var sqlConnection = await GetSqlConnectionAsync())
                {
                    var serverConnection = new ServerConnection(sqlConnection);
                    var smo = new Server(serverConnection);

                    var cmdString = new StringBuilder();
                    cmdString.Append($"INSERT INTO {auditSummaryTable} ([ID], [TABLE_NAME], [INSERTED], [UPDATED], [DELETED])");
                    cmdString.Append(" VALUES (@Id, @TableName, @Inserted, @Updated, @Deleted)");

                    SqlCommand cmd = new SqlCommand(cmdString.ToString(), sqlConnection);
                    using (cmd)
                    {
                        try

                        {
                            smo.ConnectionContext.BeginTransaction();
                            // The parameters are declared once, and only their values change on
                            // each pass of the loop, so one command inserts every table row.
                            cmd.Parameters.Add("@Id", SqlDbType.Int);
                            cmd.Parameters.Add("@TableName", SqlDbType.NVarChar);
                            cmd.Parameters.Add("@Inserted", SqlDbType.Int);
                            cmd.Parameters.Add("@Updated", SqlDbType.Int);
                            cmd.Parameters.Add("@Deleted", SqlDbType.Int);

                            // Each item adds one summary row, all inside one transaction. A
                            // failure on any item, such as a repeated TableName hitting the (ID,
                            // TABLE_NAME) key, rolls back every row for this deployment. An empty
                            // list commits nothing.
                            foreach (var item in deploymentSummary.TableOrderedList)
                            {
                                cmd.Parameters["@Id"].Value = options.AuditHistoryId;
                                cmd.Parameters["@TableName"].Value = item.TableName;
                                cmd.Parameters["@Inserted"].Value = item.Inserted;
                                cmd.Parameters["@Updated"].Value = item.Updated;
                                cmd.Parameters["@Deleted"].Value = item.Deleted;

                                cmd.ExecuteNonQuery();
                            }
                            smo.ConnectionContext.CommitTransaction();
                        }
                        catch (Exception)
                        {
                            smo.ConnectionContext.RollBackTransaction();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, as in UpdateAuditRecordWithLogOutput.
                _logger.LogError(ex, "Failed to update audit record with log output");
            }
        }

        /// <summary>
        /// Extracts stored compensation (reversal) scripts to the specified output directory.
        /// If no audit history record identifier is supplied then the reversal record for the most
        /// recent deployment of the work item (and optionally version) is used. If a record identifier
        /// is supplied then any supplied work item, version and artifact name are replaced by
        /// those of the record.
        /// </summary>
        public async Task<Manifest?> ExtractCompensationRecords(string outputDirectory, IAuditOptions options)
        {
            // This name is needed by both the lookup join and the script query below.
            string auditReversalTable = GetMicrosoftQualifiedTableName(options.AuditReversalTableName, options);

            // Rows are appended to this manifest as they are written, so it is returned empty when
            // no usable rows exist.
            var manifest = new Manifest();

            try
            {
                using var connection = await _microsoftConnectionProvider.GetConnectionAsync();
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                string auditHistoryTable = GetMicrosoftQualifiedTableName(options.AuditHistoryTableName, options);
                // It stays -1 if the lookup finds nothing. The script query then uses ID -1, which
                // an IDENTITY(1,1) column never holds, so no rows are returned and the manifest
                // stays empty.
                int historyId = -1;

                // A null or 0 ID means no specific deployment was chosen, so the latest deployment
                // of the work item is looked up.
                if (options.AuditHistoryId == null
                    || options.AuditHistoryId == 0)
                {
                    // TOP 1 with ORDER BY ID DESC picks the newest history row. The inner join
                    // limits the choice to deployments that have at least one reversal script.
                    var cmdStringBuilder = new StringBuilder(
                        $"SELECT TOP 1 H.[ID], H.[WORK_ITEM], H.[VERSION], H.[ARTIFACT] FROM {auditHistoryTable} H ");
                    cmdStringBuilder.Append($"INNER JOIN {auditReversalTable} R ON R.[ID] = H.[ID] ");
                    cmdStringBuilder.Append("WHERE H.[WORK_ITEM] = @WorkItem ");
                    // A version of 0 means any version. For example, work item "WI-7" with version
                    // 0 matches its newest deployment of any version.
                    if (options.VersionNumber != 0)
                    {
                        cmdStringBuilder.Append("AND H.[VERSION] = @Version ");
                    }
                    cmdStringBuilder.Append("ORDER BY H.[ID] DESC");

                    SqlCommand cmd = new SqlCommand(cmdStringBuilder.ToString(), (SqlConnection)connection);
                    using (cmd)
                    {
                        cmd.Parameters.Add("WorkItem", SqlDbType.VarChar).Value = options.WorkItem;
                        if (options.VersionNumber != 0)
                        {
                            cmd.Parameters.Add("Version", SqlDbType.Int).Value = options.VersionNumber;
                        }

                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            // The found record replaces the work item, version and artifact in
                            // options, which the caller sees after the call.
                            if (reader.Read())
                            {
                                historyId = reader.GetInt32(reader.GetOrdinal("ID"));
                                options.AuditHistoryId = historyId;
                                options.WorkItem = reader.GetString(reader.GetOrdinal("WORK_ITEM"));
                                options.VersionNumber = reader.GetInt32(reader.GetOrdinal("VERSION"));
                                options.ArtifactName = reader.GetString(reader.GetOrdinal("ARTIFACT"));
                            }
                        }
                    }
                    _logger.LogInformation("Using AuditHistoryId {AuditHistoryId} for Work Item {WorkItem}", historyId, options.WorkItem);
                    // The ID is written back even when nothing was found, leaving
                    // options.AuditHistoryId as -1.
                    options.AuditHistoryId = historyId;
                }
                else
                {
                    //History record identifier has been passed in as parameter
                    historyId = (int)options.AuditHistoryId;
                    //update the work item, version and artifact name
                    string sql = $"SELECT [WORK_ITEM], [VERSION], [ARTIFACT] FROM {auditHistoryTable} WHERE ID = @Id";
                    SqlCommand cmd = new SqlCommand(sql, (SqlConnection)connection);
                    using (cmd)
                    {
                        cmd.Parameters.Add("Id", SqlDbType.Int).Value = historyId;
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            if (reader.Read())
                            {
                                options.WorkItem = reader.GetString(reader.GetOrdinal("WORK_ITEM"));
                                options.VersionNumber = reader.GetInt32(reader.GetOrdinal("VERSION"));
                                options.ArtifactName = reader.GetString(reader.GetOrdinal("ARTIFACT"));
                            }
                        }
                    }
                }

                // Ordering by SEQUENCE keeps the manifest and file writes in the same order the
                // scripts were stored.
                var sqlCommandText = $"SELECT [CATEGORY], [NAME], [SCRIPT] FROM {auditReversalTable} WHERE ID = @Id ORDER BY [SEQUENCE] ASC";
                using (var cmd = new SqlCommand(sqlCommandText, (SqlConnection)connection))
                {
                    cmd.Parameters.Add("Id", SqlDbType.Int).Value = historyId;
                    var ds = new DataSet();
                    using (var adapter = new SqlDataAdapter(cmd))
                    {
                        adapter.Fill(ds);
                    }

                    // Tables[0] holds the single result set of the script query.
                    DataRowCollection rows = ds.Tables[0].Rows;
                    foreach (DataRow row in rows)
                    {
                        // A NULL script is DBNull rather than byte[], so it is skipped here along
                        // with an empty script. Skipped rows are left out of the manifest.
                        if (row[2] is not byte[] bytes || bytes.Length == 0)
                            continue;

                        // DBNull converts to an empty string, so the length check also skips a
                        // NULL category; the same applies to the name below.
                        if (row[0]?.ToString() is not { Length: > 0 } category)
                            continue;

                        if (row[1]?.ToString() is not { Length: > 0 } name)
                            continue;

                        // The item is added before its file is written, so if a write throws, the
                        // exception is rethrown and the partial manifest is discarded.
                        var manifestItem = new ManifestItem { Category = category, FileName = name };
                        manifest.ManifestItems.Add(manifestItem);
                        
                        // Each category becomes a subfolder. For example, outputDirectory "out",
                        // category "Tables" and name "a.sql" give "out/Tables/a.sql".
                        var outputDir = Path.Combine(outputDirectory, manifestItem.Category);
                        if (!Directory.Exists(outputDir))
                        {
                            Directory.CreateDirectory(outputDir);
                        }

                        var outputPath = Path.Combine(outputDir, manifestItem.FileName);
                        FileInfo fileInfo = new FileInfo(outputPath);

                        var scriptText  = StringCompressor.Unzip(bytes);
                        
                        // An existing file at that path is overwritten.
                        File.WriteAllText(fileInfo.FullName, scriptText);
                    }
                }
            }
            catch (Exception)
            {
                // Only the message is logged here, without the exception object, and the exception
                // is then rethrown to the caller.
                _logger.LogError("Failed to extract compensation files");
                throw;
            }

            //Return may be an empty manifest
            return manifest;
        }
    }
}
