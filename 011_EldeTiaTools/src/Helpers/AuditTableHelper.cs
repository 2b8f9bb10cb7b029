/*
 * Creates and fills the deployment audit tables on either Oracle or SQL Server, and reads stored
 * reversal scripts back out to disk. There are three tables: a history table, a reversal-script
 * table and a per-table summary table. The reversal and summary tables are keyed to the history ID
 * with cascading deletes, so deleting a history row removes its dependants. Each public method
 * checks the provider's concrete type and hands off to a private Oracle or Microsoft method, which
 * builds SQL from table names held in Options. The ID returned by CreateAuditRecord is the key
 * that the reversal, log-output and summary writers expect, and their rows need that history row
 * to exist. Apart from the logger no state is kept, and each private method takes its own
 * connection from the provider.
 */
using EldeTia.Core.Utils;
using EldeTia.Database.Provider;
using EldeTia.Foundation.Database;
using EldeTia.Oracle.Core;
using EldeTia.SqlServer;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace EldeTia.Tools.Helpers
{
    /// <summary>
    /// Stateless static helper. A provider that is neither OracleConnectionProvider nor
    /// MicrosoftConnectionProvider gets no database work at all, and for such a provider
    /// CreateAuditRecord returns 0.
    /// </summary>
    public static class AuditTableHelper
    {
        /// <summary>
        /// Class-wide logger used for skip notices and failure reports; it is the only static
        /// member.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Create audit tables, required to support deployment auditing
        /// </summary>
        /// <param name="connectionProvider">connection to table place</param>
        /// <param name="options">configurable options</param>
        /// <returns></returns>
        public static async Task CreateTables(IConnectionProvider connectionProvider, Options options)
        {
            // Dispatch is by concrete provider type; any other provider falls through, and the
            // call completes without creating anything.
            if (connectionProvider is OracleConnectionProvider)
            {
                await CreateOracleTables(connectionProvider, options).ConfigureAwait(continueOnCapturedContext: false);
            }
            else if (connectionProvider is MicrosoftConnectionProvider)
            {
                await CreateMicrosoftTables(connectionProvider, options).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Builds the SQL Server name used by every Microsoft statement in this class. Only the
        /// table part is upper-cased; schema and database keep their case. For example,
        /// AuditDatabase "auditdb", a blank schema and table "core_history" give
        /// auditdb.dbo.CORE_HISTORY. With no database and no schema, the result is just the
        /// upper-cased table name.
        /// </summary>
        private static string GetMicrosoftQualifiedTableName(string tableName, Options options)
        {
            // The schema may be null or blank here. The trims below apply only on the database
            // branch, so a schema used without a database is taken as given.
            var schema = options.AuditSchema; // e.g. "audit"
            
            // Database-qualified reference when DB differs
            if (!string.IsNullOrWhiteSpace(options.AuditDatabase))
            {
                // With a database but no schema, dbo is filled in so the result always has
                // database, schema and table parts.
                if (string.IsNullOrWhiteSpace(schema))
                    schema = "dbo";
                schema = options.AuditDatabase.Trim() + "." + schema.Trim(); // e.g. "audit_db.audit"
            }

            if (!string.IsNullOrWhiteSpace(schema))
                return schema + "." + tableName.ToUpperInvariant(); // e.g. audit_db.audit.AUDIT_HISTORY

            return tableName.ToUpperInvariant(); // e.g. CORE_AUDIT_HISTORY
        }

        /// <summary>
        /// Creates the three SQL Server audit tables, each only if it is missing, inside one
        /// transaction on a single connection. History is created first because the reversal and
        /// summary tables declare foreign keys to its ID, and those CREATE statements would fail on
        /// a fresh database if the order were swapped.
        /// </summary>
        private static async Task CreateMicrosoftTables(IConnectionProvider connectionProvider, Options options)
        {
            // All three names go through the same qualifier, so they share database and schema.
            // The foreign keys below reference historyTable in this qualified form.
            string historyTable = GetMicrosoftQualifiedTableName(options.AuditHistoryTableName, options);
            string reversalTable = GetMicrosoftQualifiedTableName(options.AuditReversalTableName, options);
            string summaryTable = GetMicrosoftQualifiedTableName(options.AuditSummaryTableName, options);

            // The provider may return a connection that is already open, so Open is called only
            // when it is not.
            using (IDbConnection connection = await connectionProvider.GetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false))
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                // Use SMO to wrap the following group of commands in a transaction.
                // Changed from connection.BeginTransaction() and try/except as create table will cause implicit commit if table already exists

                var cmdString = 
                    $@"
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

                // Reversal rows use a composite key of history ID plus SEQUENCE, so one deployment
                // can hold many ordered scripts. Constraint names come from the bare table name,
                // upper-cased and trimmed, not from the qualified name: core_reversal gives
                // CORE_REVERSAL_PK and CORE_REVERSAL_FK1.
                var reversalTableSql =
                    $@"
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

                // Summary rows are keyed by history ID and TABLE_NAME, so a table can appear once
                // per deployment. As with the reversal table, ON DELETE CASCADE removes these rows
                // when their history row is deleted.
                var summaryTableSql =
                    $@"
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

                // The SMO ServerConnection is built over the same SqlConnection the commands run
                // on, which is what lets its BeginTransaction and CommitTransaction enclose the
                // three CREATE batches.
                var serverConnection = new ServerConnection(connection as SqlConnection);
                var smo = new Server(serverConnection);

                try
                {
                    smo.ConnectionContext.BeginTransaction();

                    // Each batch runs as its own command, in dependency order. The IF OBJECT_ID
                    // guard makes a rerun against an existing table a no-op for that table.
                    var cmd = new SqlCommand(cmdString, connection as SqlConnection);
                    await using (cmd.ConfigureAwait(continueOnCapturedContext: false))
                    {
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }

                    // The variable is reassigned only after the earlier command has been disposed
                    // by its await using block.
                    cmd = new SqlCommand(reversalTableSql, connection as SqlConnection);
                    await using (cmd.ConfigureAwait(continueOnCapturedContext: false))
                    {
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }


                    cmd = new SqlCommand(summaryTableSql, connection as SqlConnection);
                    await using (cmd.ConfigureAwait(continueOnCapturedContext: false))
                    {
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }
                    // Commit is reached only when all three batches have succeeded.
                    smo.ConnectionContext.CommitTransaction();
                }
                catch (Exception)
                {
                    // Any failure undoes what the earlier batches did in this transaction, and the
                    // original exception is rethrown to the caller.
                    smo.ConnectionContext.RollBackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// Oracle counterpart that sends one anonymous PL/SQL block in a single command. For each
        /// table in dependency order (history, reversal, summary), the block counts matching
        /// entries in SYS.all_all_tables and runs CREATE TABLE through EXECUTE IMMEDIATE only when
        /// the count is zero. No client-side transaction is opened here.
        /// </summary>
        private static async Task CreateOracleTables(IConnectionProvider connectionProvider, Options options)
        {
            // The qualified name is upper-cased as a whole, schema included: schema audit and
            // table core_history give AUDIT.CORE_HISTORY. It is used in the DDL and in the
            // foreign-key REFERENCES clauses.
            string historyTable = (
                string.IsNullOrWhiteSpace(options.AuditSchema) ? 
                    options.AuditHistoryTableName : 
                    options.AuditSchema + "." + options.AuditHistoryTableName).ToUpperInvariant();

            // The existence check compares table_name with the upper-cased bare name, and when a
            // schema is set it compares owner with the upper-cased schema.
            string historyTableCheck = "SELECT count(*) into V_HT FROM " +
                                        "SYS.all_all_tables " +
                                        $"where table_name = '{options.AuditHistoryTableName.ToUpper()}'";
            if (!string.IsNullOrWhiteSpace(options.AuditSchema))
                historyTableCheck += $" and owner = '{options.AuditSchema.ToUpperInvariant()}'";

            // Same naming pattern for the reversal table; its existence check feeds V_RT.
            string reversalTable = (
                string.IsNullOrWhiteSpace(options.AuditSchema) ?
                    options.AuditReversalTableName :
                    options.AuditSchema + "." + options.AuditReversalTableName).ToUpperInvariant();

            string reversalTableCheck = "SELECT count(*) into V_RT FROM " +
                                        "SYS.all_all_tables " +
                                        $"where table_name = '{options.AuditReversalTableName.ToUpper()}'";
            if (!string.IsNullOrWhiteSpace(options.AuditSchema))
                reversalTableCheck += $" and owner = '{options.AuditSchema.ToUpperInvariant()}'";

            // Same naming pattern for the summary table; its existence check feeds V_ST.
            string summaryTable = (
                string.IsNullOrWhiteSpace(options.AuditSchema) ?
                    options.AuditSummaryTableName :
                    options.AuditSchema + "." + options.AuditSummaryTableName).ToUpperInvariant();

            string summaryTableCheck = "SELECT count(*) into V_ST FROM " +
                                        "SYS.all_all_tables " +
                                        $"where table_name = '{options.AuditSummaryTableName.ToUpper()}'";
            if (!string.IsNullOrWhiteSpace(options.AuditSchema))
                summaryTableCheck += $" and owner = '{options.AuditSchema.ToUpperInvariant()}'";

            // Opened only if the provider returns it closed, as in the SQL Server path.
            using (var connection = await connectionProvider.GetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false))
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                // V_HT, V_RT and V_ST start at 0 and receive the counts. A count of zero means no
                // table with that name exists (and, when a schema is set, none with that owner).
                // EXECUTE IMMEDIATE is needed because PL/SQL cannot contain static DDL, which is
                // why each CREATE text sits inside single quotes. Constraint names use the bare
                // table name upper-cased but not trimmed, for example CORE_HISTORY_PK.
                var cmd = new OracleCommand(
                    @"
                DECLARE
                V_HT int:=0;  
                V_RT int:=0;  
                V_ST int:=0;
                BEGIN
                    " + historyTableCheck + @";
                    if V_HT <= 0 then
                        EXECUTE IMMEDIATE '
                            CREATE TABLE " + historyTable +
                                @" (
                                ID INTEGER GENERATED ALWAYS AS IDENTITY NOT NULL,
                                WORK_ITEM VARCHAR2(50) NOT NULL,
                                VERSION INTEGER NOT NULL,
                                ARTIFACT VARCHAR2(50) NOT NULL,
                                START_TIME TIMESTAMP NOT NULL,
                                END_TIME TIMESTAMP NULL,
                                LOG_OUTPUT BLOB NULL,
                                REVERSAL_ID INTEGER NULL,
                                STATUS CHAR(1) NULL,
                                CONSTRAINT " + options.AuditHistoryTableName.ToUpperInvariant() + @"_PK PRIMARY KEY (ID)
                            )';
                    end if;
                    " + reversalTableCheck + @";
                    if V_RT <= 0 then
                        EXECUTE IMMEDIATE '
                            CREATE TABLE " + reversalTable +
                                @" (
                                ID INTEGER NOT NULL,
                                SEQUENCE INTEGER NOT NULL,
                                CATEGORY VARCHAR2(100) NOT NULL,
                                NAME VARCHAR2(100) NOT NULL,
                                SCRIPT BLOB NULL,
                                CONSTRAINT " + options.AuditReversalTableName.ToUpperInvariant() + @"_PK PRIMARY KEY (ID, SEQUENCE),
                                CONSTRAINT " + options.AuditReversalTableName.ToUpperInvariant() + @"_FK1 FOREIGN KEY (ID) REFERENCES " + historyTable + @" (ID) ON DELETE CASCADE
                            )';
                    end if;
                    " + summaryTableCheck + @";
                    if V_ST <= 0 then
                        EXECUTE IMMEDIATE '
                            CREATE TABLE " + summaryTable +
                                @" (
                                ID INTEGER NOT NULL,
	                            TABLE_NAME VARCHAR2(255) NOT NULL,
	                            INSERTED INTEGER NOT NULL,
	                            UPDATED INTEGER NOT NULL,
	                            DELETED INTEGER NOT NULL,
                                CONSTRAINT " + options.AuditSummaryTableName.ToUpperInvariant() + @"_PK PRIMARY KEY (ID, TABLE_NAME),
                                CONSTRAINT " + options.AuditSummaryTableName.ToUpperInvariant() + @"_FK1 FOREIGN KEY (ID) REFERENCES " + historyTable + @" (ID) ON DELETE CASCADE
                            )';
                    end if;
                END;
                ",
                    connection as OracleConnection);

                // The block runs synchronously in one round trip. An error in any step surfaces as
                // an exception, but tables created by earlier steps remain, because Oracle DDL
                // commits on its own.
                await using (cmd.ConfigureAwait(continueOnCapturedContext: false))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Create audit history table record
        /// </summary>
        /// <param name="connectionProvider">where to store the history entry</param>
        /// <param name="workItem">the name of the work item to store in the database</param>
        /// <param name="options">pass through of options</param>
        /// <returns>created record id</returns>
        public static async Task<int> CreateAuditRecord(IConnectionProvider connectionProvider, string workItem, Options options)
        {
            // The returned value is the history row's identity, which the later writers take as
            // auditId.
            if (connectionProvider is OracleConnectionProvider)
            {
                return await CreateOracleAuditHistoryRecord(connectionProvider, workItem, options).ConfigureAwait(false);
            }
            else if (connectionProvider is MicrosoftConnectionProvider)
            {
                return await CreateMicrosoftAuditHistoryRecord(connectionProvider, workItem, options).ConfigureAwait(false);
            }

            // Auditing with a custom connection provider is not supported
            return 0;
        }

        /// <summary>
        /// Inserts one history row and returns its identity. START_TIME comes from the server clock
        /// via GETDATE(). END_TIME, LOG_OUTPUT and STATUS stay NULL until
        /// UpdateAuditRecordWithLogOutput fills them.
        /// </summary>
        private static async Task<int> CreateMicrosoftAuditHistoryRecord(IConnectionProvider connectionProvider, string workItem, Options options)
        {
            string historyTable = GetMicrosoftQualifiedTableName(options.AuditHistoryTableName, options);
            
            using (IDbConnection connection = await connectionProvider.GetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false))
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                // OUTPUT INSERTED.ID makes the insert return the new identity as a one-row,
                // one-column result, which is read below with ExecuteScalar.
                var insertString = $@"INSERT INTO {historyTable} (WORK_ITEM, ARTIFACT, VERSION, START_TIME, REVERSAL_ID) OUTPUT INSERTED.ID " +
                                    $"VALUES (@WorkItem, @Artifact, @Version, GETDATE(), @ReversalId)";

                // Use SMO to wrap the following group of commands in a transaction.

                var serverConnection = new ServerConnection(connection as SqlConnection);
                var smo = new Server(serverConnection);

                var cmd = new SqlCommand(insertString, connection as SqlConnection);
                await using (cmd.ConfigureAwait(continueOnCapturedContext: false))
                {
                    try
                    {
                        // The transaction starts before parameters are bound so the insert runs
                        // inside it. Commit happens before the value is returned, so a returned ID
                        // refers to a committed row.
                        smo.ConnectionContext.BeginTransaction();

                        // The size of 50 mirrors the WORK_ITEM and ARTIFACT column widths.
                        cmd.Parameters.Add("@WorkItem", SqlDbType.VarChar, 50).Value = workItem;
                        cmd.Parameters.Add("@Artifact", SqlDbType.VarChar, 50).Value = options.ArtifactName;
                        cmd.Parameters.Add("@Version", SqlDbType.Int).Value = options.VersionNumber;
                        // A reversal ID of zero or less is stored as NULL: AuditReversalId 0 gives
                        // REVERSAL_ID NULL, while 7 gives 7.
                        cmd.Parameters.Add(new SqlParameter("@ReversalId", options.AuditReversalId > 0 ? (object)options.AuditReversalId : DBNull.Value));

                        // ExecuteScalar returns the OUTPUT value boxed; Convert.ToInt32 turns it
                        // into the INT identity.
                        var outputVariable = Convert.ToInt32(cmd.ExecuteScalar());
                        
                        smo.ConnectionContext.CommitTransaction();
                        return outputVariable;
                    }
                    catch (Exception)
                    {
                        // Rolls back so no partial row survives, then rethrows so the caller
                        // receives the failure.
                        smo.ConnectionContext.RollBackTransaction();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Oracle version of the insert. The identity comes back through RETURNING ... INTO an
        /// output bind rather than a result set, so the command runs with ExecuteNonQuery.
        /// </summary>
        private static async Task<int> CreateOracleAuditHistoryRecord(IConnectionProvider connectionProvider, string workItem, Options options)
        {
            // Upper-cased as a whole, which matches the names created by CreateOracleTables.
            var historyTable = (string.IsNullOrWhiteSpace(options.AuditSchema) ? 
                options.AuditHistoryTableName : 
                options.AuditSchema + "." + options.AuditHistoryTableName).ToUpperInvariant();

            using (var connection = await connectionProvider.GetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false))
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                var insertString =
                    $"INSERT INTO {historyTable} (WORK_ITEM, ARTIFACT, VERSION, START_TIME, REVERSAL_ID) " +
                                $"VALUES (:WorkItem, :Artifact, :Version, CURRENT_TIMESTAMP, :ReversalId) " +
                                $"RETURNING ID INTO :InsertedId"
                    ;

                var cmd = new OracleCommand(insertString, connection as OracleConnection);
                await using (cmd.ConfigureAwait(continueOnCapturedContext: false))
                {
                    // Declared outside the try so the catch can reach it. It stays null if
                    // BeginTransaction itself throws, hence the null-conditional Rollback.
                    OracleTransaction oracleTransaction = null;
                    try
                    {
                        // The transaction comes from the command's connection; in ODP.NET,
                        // commands on that connection take part in its local transaction.
                        oracleTransaction = cmd.Connection.BeginTransaction();
                        cmd.Parameters.Add("WorkItem", OracleDbType.Varchar2, 50).Value = workItem;
                        cmd.Parameters.Add("Artifact", OracleDbType.Varchar2, 50).Value = options.ArtifactName;
                        cmd.Parameters.Add("Version", OracleDbType.Int32).Value = options.VersionNumber;
                        // Same NULL rule for REVERSAL_ID as the SQL Server path: only positive IDs
                        // are bound as values.
                        cmd.Parameters.Add(new OracleParameter("ReversalId", options.AuditReversalId > 0 ? (object)options.AuditReversalId : DBNull.Value));
                        // InsertedId receives the RETURNING value. It is typed Decimal because the
                        // ID column is an Oracle INTEGER, which is a NUMBER.
                        cmd.Parameters.Add(new OracleParameter("InsertedId", OracleDbType.Decimal, ParameterDirection.ReturnValue));
                        // With binding by name, the :Name placeholders decide where each value
                        // goes, not the order in which parameters were added.
                        cmd.BindByName = true;
                        cmd.ExecuteNonQuery();
                        oracleTransaction.Commit();

                        // The value comes back as an OracleDecimal, so it goes through ToString
                        // before Convert.ToInt32: 42 becomes "42" and then 42.
                        return Convert.ToInt32(cmd.Parameters["InsertedId"].Value.ToString());

                    }
                    catch (Exception)
                    {
                        oracleTransaction?.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Stores one reversal script file against a history ID, and does nothing unless
        /// options.AuditEnabled is true. With auditing on, a blank reversal table name or a
        /// negative audit ID logs a message and returns, while an ID of zero goes on to the insert.
        /// The file is read, compressed and stored as SCRIPT. The sequence sets its order for later
        /// extraction, and the category becomes its subdirectory name on extraction.
        /// </summary>
        public static async Task CreateAuditReversalRecord(
            int auditId, 
            string filepath, 
            int sequence, 
            string category, 
            IConnectionProvider connectionProvider, 
            Options options)
        {
            // Built before any check so its Name can appear in the skip messages; building a
            // FileInfo does not require the file to exist.
            var fileInfo = new FileInfo(filepath);

            if (options.AuditEnabled)
            {
                if (string.IsNullOrWhiteSpace(options.AuditReversalTableName))
                {
                    // Nothing to do, just return
                    Logger.LogInformation($"Ignoring audit of reversal script {fileInfo.Name} as reversal table not specified");
                    return;
                }

                if (auditId < 0)
                {
                    // Nothing to do, just return
                    Logger.LogInformation($"Invalid audit id {auditId}, compensation file ignored for file '{fileInfo.Name}'");
                    return;
                }

                // Two separate checks rather than else-if; a provider matching neither type writes
                // nothing.
                if (connectionProvider is OracleConnectionProvider)
                {
                    await CreateOracleAuditReversalRecord(auditId, fileInfo, sequence, category, connectionProvider, options).ConfigureAwait(false);
                }

                if (connectionProvider is MicrosoftConnectionProvider)
                {
                    await CreateMicrosoftAuditReversalRecord(auditId, fileInfo, sequence, category, connectionProvider, options).ConfigureAwait(false);
                }

                return;
            }
        }

        /// <summary>
        /// Reads the script as UTF-8, compresses it with StringCompressor.Zip and inserts it as a
        /// BLOB. Any failure is logged with the file name and rethrown. Unlike the log-output and
        /// summary writers, this method passes errors on to its caller.
        /// </summary>
        private static async Task CreateOracleAuditReversalRecord(int auditId, FileInfo fileInfo, int sequence, string category, IConnectionProvider connectionProvider, Options options)
        {
            var reversalTable = (string.IsNullOrWhiteSpace(options.AuditSchema) ?
                    options.AuditReversalTableName :
                    options.AuditSchema + "." + options.AuditReversalTableName).ToUpperInvariant();

            try
            {
                // The whole file is read before a connection is taken, so a missing file fails
                // without touching the database.
                var fileContent = await File.ReadAllTextAsync(fileInfo.FullName, Encoding.UTF8).ConfigureAwait(continueOnCapturedContext: false);
                // The stored bytes are the compressed form; ExtractCompensationRecords applies
                // StringCompressor.Unzip to get the text back.
                var outputZip = StringCompressor.Zip(fileContent);

                var cmdString = new StringBuilder();
                cmdString.Append($"INSERT INTO {reversalTable} (ID, SEQUENCE, CATEGORY, NAME, SCRIPT) ");
                cmdString.Append($"VALUES (:Id, :Sequence, :Category, :Name, :Script)");

                // This connection is disposed by the await using below once the insert has
                // finished.
                var connection = await connectionProvider.GetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false) as OracleConnection;
                await using (connection.ConfigureAwait(continueOnCapturedContext: false))
                {
                    var cmd = new OracleCommand(cmdString.ToString(), connection);

                    await using (cmd.ConfigureAwait(continueOnCapturedContext: false))
                    {
                        OracleTransaction transaction = null;
                        try
                        {
                            // A temporary BLOB is created on the connection and filled before the
                            // transaction starts, and is then bound as the Script value. If
                            // writing it fails, transaction is still null and the catch skips
                            // Rollback.
                            var blob = new OracleBlob(connection);
                            await blob.WriteAsync(outputZip).ConfigureAwait(continueOnCapturedContext: false);

                            transaction = cmd.Connection.BeginTransaction();
                            // Values are matched to the :Id, :Sequence, :Category, :Name and
                            // :Script placeholders by name, because BindByName is set before
                            // execution.
                            cmd.Parameters.Add("Id", OracleDbType.Int32).Value = auditId;
                            cmd.Parameters.Add("Sequence", OracleDbType.Int32).Value = sequence;
                            cmd.Parameters.Add("Category", OracleDbType.Varchar2).Value = category;
                            cmd.Parameters.Add("Name", OracleDbType.Varchar2).Value = fileInfo.Name;
                            cmd.Parameters.Add("Script", OracleDbType.Blob).Value = blob;
                            cmd.BindByName = true;
                            cmd.ExecuteNonQuery();
                            // Commits after the single insert. A duplicate (ID, SEQUENCE) pair
                            // violates the primary key and lands in the catch, which rolls back
                            // and rethrows to the outer handler.
                            transaction.Commit();
                        }
                        catch (Exception)
                        {
                            transaction?.Rollback();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the failure with the file name, then rethrows the original exception.
                Logger.LogError(ex, $"Failed to write compensation record for script '{fileInfo.Name}'");
                throw;
            }
        }

        /// <summary>
        /// SQL Server version of the same read, compress and insert sequence. Here the compressed
        /// bytes are bound directly as VARBINARY(MAX), and the insert is wrapped in an SMO
        /// transaction on the provider's connection.
        /// </summary>
        private static async Task CreateMicrosoftAuditReversalRecord(int auditId, FileInfo fileInfo, int sequence, string category, IConnectionProvider connectionProvider, Options options)
        {
            var reversalTable = GetMicrosoftQualifiedTableName(options.AuditReversalTableName, options);

            try
            {
                var fileContent = await File.ReadAllTextAsync(fileInfo.FullName, Encoding.UTF8).ConfigureAwait(continueOnCapturedContext: false);
                var outputZip = StringCompressor.Zip(fileContent);

                var cmdString = new StringBuilder();
                cmdString.Append($"INSERT INTO {reversalTable} (ID, SEQUENCE, CATEGORY, NAME, SCRIPT) ");
                cmdString.Append($"VALUES (@Id, @Sequence, @Category, @Name, @Script)");

                // The connection is disposed when this block exits.
                using (var connection = await connectionProvider.GetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false) as SqlConnection)
                {
                    var serverConnection = new ServerConnection(connection);
                    var smo = new Server(serverConnection);

                    using (var cmd = new SqlCommand(cmdString.ToString(), connection))
                    {
                        try
                        {
                            smo.ConnectionContext.BeginTransaction();
                            cmd.Parameters.Add("@Id", SqlDbType.Int).Value = auditId;
                            cmd.Parameters.Add("@Sequence", SqlDbType.Int).Value = sequence;
                            // NVarChar parameters are given no size, so their length follows the
                            // bound value.
                            cmd.Parameters.Add("@Category", SqlDbType.NVarChar).Value = category;
                            cmd.Parameters.Add("@Name", SqlDbType.NVarChar).Value = fileInfo.Name;
                            // Size -1 selects VARBINARY(MAX), which matches the SCRIPT column.
                            cmd.Parameters.Add("@Script", SqlDbType.VarBinary, -1).Value = outputZip;
                            cmd.ExecuteNonQuery();

                            smo.ConnectionContext.CommitTransaction();
                        }
                        catch (Exception)
                        {
                            // Rolls back and rethrows into the outer catch, which logs the file
                            // name and rethrows again.
                            smo.ConnectionContext.RollBackTransaction();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to write compensation record for script '{fileInfo.Name}'");
                throw;
            }
        }

        /// <summary>
        /// Completes a history row: stores the log bytes, sets STATUS to F when hasErrors is true
        /// and S otherwise, and stamps END_TIME from the server clock. Unlike
        /// CreateAuditReversalRecord, it does not check AuditEnabled; it skips only when the
        /// history table name is blank or auditId is negative. The provider-specific writers log
        /// errors without rethrowing, so a failed update does not fail the caller.
        /// </summary>
        public static async Task UpdateAuditRecordWithLogOutput(
            IConnectionProvider connectionProvider, 
            byte[] logOutput, 
            bool hasErrors, 
            int auditId, 
            Options options)
        {
            
            if (string.IsNullOrWhiteSpace(options.AuditHistoryTableName))
            {
                // Nothing to do, just return
                Logger.LogDebug("Ignoring audit as history table not specified");
                return;
            }

            // Zero is not treated as disabled here; only negative IDs stop the update.
            if (auditId < 0)
            {
                // Nothing to do, just return
                Logger.LogDebug("Auditing not enabled, log output will not be stored");
                return;
            }

            if (connectionProvider is OracleConnectionProvider)
            {
                await UpdateOracleAuditRecordWithLogOutput(connectionProvider, logOutput, hasErrors, auditId, options).ConfigureAwait(continueOnCapturedContext: false);
            }

            if (connectionProvider is MicrosoftConnectionProvider)
            {
                await UpdateMicrosoftAuditRecordWithLogOutput(connectionProvider, logOutput, hasErrors, auditId, options).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// The log bytes go into a temporary BLOB created before the transaction, and then a single
        /// UPDATE by ID sets LOG_OUTPUT, STATUS and END_TIME. If no row has that ID, the update
        /// changes nothing and raises no error.
        /// </summary>
        private static async Task UpdateOracleAuditRecordWithLogOutput(
            IConnectionProvider connectionProvider,
            byte[] logOutput,
            bool hasErrors,
            int auditId,
            Options options)
        {
            // The outer try turns any exception, including connection failures, into a logged
            // error, after which the method completes normally.
            try
            {
                string historyTable = (string.IsNullOrWhiteSpace(options.AuditSchema) ?
                        options.AuditHistoryTableName :
                        options.AuditSchema + "." + options.AuditHistoryTableName).ToUpperInvariant();

                // The placeholders appear in the order LogOutput, Status, Id, while the parameters
                // are added as Id, Status, LogOutput. The BindByName setting below is what puts
                // each value in the right place.
                var cmdString = $"UPDATE {historyTable} SET LOG_OUTPUT = :LogOutput, STATUS = :Status, END_TIME = CURRENT_TIMESTAMP WHERE ID = :Id";

                var connection = await connectionProvider.GetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false) as OracleConnection;
                await using (connection.ConfigureAwait(continueOnCapturedContext: false))
                {
                    var cmd = new OracleCommand(cmdString, connection);

                    await using (cmd.ConfigureAwait(continueOnCapturedContext: false))
                    {
                        OracleTransaction transaction = null;
                        try
                        {
                            // The BLOB is written outside the transaction. If this fails,
                            // transaction is still null and the catch skips Rollback.
                            var blob = new OracleBlob(connection);
                            await blob.WriteAsync(logOutput).ConfigureAwait(continueOnCapturedContext: false);

                            transaction = cmd.Connection.BeginTransaction();
                            cmd.Parameters.Add("Id", OracleDbType.Int32).Value = auditId;
                            // 'F' marks a run with errors and 'S' a run without, filling the
                            // single-character STATUS column.
                            cmd.Parameters.Add("Status", OracleDbType.Char).Value = hasErrors ? 'F' : 'S';
                            cmd.Parameters.Add("LogOutput", OracleDbType.Blob).Value = blob;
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
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged; the exception is not rethrown.
                Logger.LogError(ex, "Failed to update audit record with log output");
            }
        }

#pragma warning disable CA1031 // Do not catch general exception types
        /// <summary>
        /// SQL Server version: binds the raw log bytes as VARBINARY(MAX) and runs one UPDATE inside
        /// an SMO transaction. As in the Oracle path, failures are logged and not rethrown.
        /// </summary>
        private static async Task UpdateMicrosoftAuditRecordWithLogOutput(
            IConnectionProvider connectionProvider,
            byte[] logOutput,
            bool hasErrors,
            int auditId,
            Options options)
        {
            try
            {
                string historyTable = GetMicrosoftQualifiedTableName(options.AuditHistoryTableName, options);
                
                using (var connection = await connectionProvider.GetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false) as SqlConnection)
                {
                    var serverConnection = new ServerConnection(connection);
                    var smo = new Server(serverConnection);

                    // END_TIME uses GETDATE(), the same server clock that set START_TIME at
                    // insert.
                    using (var cmd = new SqlCommand($"UPDATE {historyTable} SET LOG_OUTPUT = @LogOutput, STATUS = @Status, END_TIME = GETDATE() WHERE ID = @Id", connection))
                    {
                        try
                        {
                            smo.ConnectionContext.BeginTransaction();
                            cmd.Parameters.Add("@Id", SqlDbType.Int).Value = auditId;
                            // Size -1 binds as VARBINARY(MAX) to match LOG_OUTPUT. The log bytes
                            // are stored as passed in, not compressed like reversal scripts.
                            cmd.Parameters.Add("@LogOutput", SqlDbType.VarBinary, -1).Value = logOutput;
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
                // Not rethrown, so the caller carries on after a failed update.
                Logger.LogError(ex, "Failed to update audit record with log output");
            }
        }

        /// <summary>
        /// Writes one summary row per entry of deploymentSummary.TableOrderedList under the given
        /// audit ID. It skips when the summary table name is blank or auditId is negative. As with
        /// the log update, the provider-specific writers log failures instead of rethrowing.
        /// </summary>
        public static async Task CreateDeploymentSummary(IConnectionProvider connectionProvider, DeploymentSummary deploymentSummary, int auditId, Options options)
        {

            if (string.IsNullOrWhiteSpace(options.AuditSummaryTableName))
            {
                // Nothing to do, just return
                Logger.LogDebug("Ignoring audit as summary table not specified");
                return;
            }

            if (auditId < 0)
            {
                // Nothing to do, just return
                Logger.LogDebug("Auditing not enabled, log summary will not be stored");
                return;
            }

            if (connectionProvider is OracleConnectionProvider)
            {
                await CreateOracleDeploymentSummary(connectionProvider, deploymentSummary, auditId, options).ConfigureAwait(continueOnCapturedContext: false);
            }

            if (connectionProvider is MicrosoftConnectionProvider)
            {
                await CreateMicrosoftDeploymentSummary(connectionProvider, deploymentSummary, auditId, options).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// All rows go in through one command inside a single transaction, so either every table's
        /// counts are stored or, on any failure, none are.
        /// </summary>
        private static async Task CreateOracleDeploymentSummary(IConnectionProvider connectionProvider, DeploymentSummary deploymentSummary, int auditId, Options options)
        {
            try
            {
                string summaryTable = (string.IsNullOrWhiteSpace(options.AuditSchema) ?
                        options.AuditSummaryTableName :
                        options.AuditSchema + "." + options.AuditSummaryTableName).ToUpperInvariant();

                var cmdString = new StringBuilder();
                cmdString.Append($"INSERT INTO {summaryTable} (ID, TABLE_NAME, INSERTED, UPDATED, DELETED)");
                cmdString.Append(" VALUES (:Id, :TableName, :Inserted, :Updated, :Deleted)");

                var connection = await connectionProvider.GetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false) as OracleConnection;
                await using (connection.ConfigureAwait(continueOnCapturedContext: false))
                {
                    var cmd = new OracleCommand(cmdString.ToString(), connection);

                    await using (cmd.ConfigureAwait(continueOnCapturedContext: false))
                    {
                        OracleTransaction transaction = null;
                        try
                        {
                            // The transaction starts before the parameters are declared and spans
                            // the whole loop.
                            transaction = cmd.Connection.BeginTransaction();

                            // Create parameters only once
                            cmd.Parameters.Add("Id", OracleDbType.Int32);
                            cmd.Parameters.Add("TableName", OracleDbType.Varchar2);
                            cmd.Parameters.Add("Inserted", OracleDbType.Int32);
                            cmd.Parameters.Add("Updated", OracleDbType.Int32);
                            cmd.Parameters.Add("Deleted", OracleDbType.Int32);
                            // Binding by name ties each value to its :placeholder whatever the
                            // parameter order.
                            cmd.BindByName = true;

                            // An empty list runs no inserts and commits an empty transaction. A
                            // table name that appears twice violates the (ID, TABLE_NAME) primary
                            // key and rolls back every row written so far.
                            foreach (var tableSummary in deploymentSummary.TableOrderedList)
                            {
                                // Just update the new parameter values
                                cmd.Parameters["Id"].Value = auditId;
                                cmd.Parameters["TableName"].Value = tableSummary.TableName;
                                cmd.Parameters["Inserted"].Value = tableSummary.Inserted;
                                cmd.Parameters["Updated"].Value = tableSummary.Updated;
                                cmd.Parameters["Deleted"].Value = tableSummary.Deleted;
                                // Each pass sends one row, so a list of three table entries means
                                // three inserts in the same transaction.
                                cmd.ExecuteNonQuery();
                            }

                            // Committed once, after the last row.
                            transaction.Commit();
                        }
                        catch (Exception)
                        {
                            transaction?.Rollback();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and not rethrown; the caller does not see the failure.
                Logger.LogError(ex, "Failed to update audit record with log output");
            }
        }

        /// <summary>
        /// The same single-transaction loop on SQL Server, using bracketed column names and @
        /// parameters.
        /// </summary>
        private static async Task CreateMicrosoftDeploymentSummary(IConnectionProvider connectionProvider, DeploymentSummary deploymentSummary, int auditId, Options options)
        {
            try
            {
                string summaryTable = GetMicrosoftQualifiedTableName(options.AuditSummaryTableName, options);
                
                var cmdString = new StringBuilder();
                // The brackets make SQL Server read each column name strictly as an identifier.
                cmdString.Append($"INSERT INTO {summaryTable} ([ID], [TABLE_NAME], [INSERTED], [UPDATED], [DELETED])");
                cmdString.Append(" VALUES (@Id, @TableName, @Inserted, @Updated, @Deleted)");

                using (var connection = await connectionProvider.GetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false) as SqlConnection)
                {
                    var serverConnection = new ServerConnection(connection);
                    var smo = new Server(serverConnection);

                    using (var cmd = new SqlCommand(cmdString.ToString(), connection))
                    {
                        try
                        {
                            smo.ConnectionContext.BeginTransaction();
                            
                            // Create parameters only once
                            cmd.Parameters.Add("@Id", SqlDbType.Int);
                            cmd.Parameters.Add("@TableName", SqlDbType.NVarChar);
                            cmd.Parameters.Add("@Inserted", SqlDbType.Int);
                            cmd.Parameters.Add("@Updated", SqlDbType.Int);
                            cmd.Parameters.Add("@Deleted", SqlDbType.Int);

                            // Same rules as the Oracle loop: an empty list inserts nothing, and a
                            // repeated table name breaks the composite key and rolls back all
                            // rows.
                            foreach (var tableSummary in deploymentSummary.TableOrderedList)
                            {
                                // Just update the new parameter values
                                cmd.Parameters["@Id"].Value = auditId;
                                cmd.Parameters["@TableName"].Value = tableSummary.TableName;
                                cmd.Parameters["@Inserted"].Value = tableSummary.Inserted;
                                cmd.Parameters["@Updated"].Value = tableSummary.Updated;
                                cmd.Parameters["@Deleted"].Value = tableSummary.Deleted;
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
                // Logged and not rethrown, matching the Oracle summary writer.
                Logger.LogError(ex, "Failed to update audit record with log output");
            }
        }

        /// <summary>
        /// Writes the reversal scripts stored for one history ID back to disk under
        /// outputDirectory, one subdirectory per CATEGORY. It also writes manifest.mf, which lists
        /// every row in SEQUENCE order. Dispatch works as in the other entry points; a provider of
        /// neither type produces no files.
        /// </summary>
        public static async Task ExtractCompensationRecords(
            int historyId, 
            IConnectionProvider connectionProvider, 
            string outputDirectory, 
            Options options)
        {
            if (connectionProvider is OracleConnectionProvider)
            {
                await ExtractOracleCompensationRecords(historyId, connectionProvider, outputDirectory, options).ConfigureAwait(continueOnCapturedContext: false);
            }

            if (connectionProvider is MicrosoftConnectionProvider)
            {
                await ExtractMicrosoftCompensationRecords(historyId, connectionProvider, outputDirectory, options).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Loads every matching row into a DataSet first, then walks the rows in SEQUENCE order.
        /// For each row it appends the category, a separator and the name to the manifest, and
        /// writes the unzipped script when SCRIPT is non-empty. Errors are logged and rethrown.
        /// </summary>
        private static async Task ExtractOracleCompensationRecords(
            int historyId, 
            IConnectionProvider connectionProvider, 
            string outputDirectory, 
            Options options)
        {
            var reversalTable = (string.IsNullOrWhiteSpace(options.AuditSchema) ?
                options.AuditReversalTableName :
                options.AuditSchema + "." + options.AuditReversalTableName).ToUpperInvariant();
            try
            {
                using (var connection = await connectionProvider.GetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false))
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    // ORDER BY SEQUENCE makes the manifest follow the sequence numbers given when
                    // the scripts were stored.
                    var cmdString = $"SELECT CATEGORY, NAME, SCRIPT FROM {reversalTable} WHERE ID = :Id ORDER BY SEQUENCE ASC";
                    var manifest = new StringBuilder();

                    var cmd = new OracleCommand(cmdString, connection as OracleConnection);
                    await using (cmd.ConfigureAwait(continueOnCapturedContext: false))
                    {
                        cmd.Parameters.Add("Id", OracleDbType.Int32).Value = historyId;
                        cmd.BindByName = true;

                        // Fill runs the query and holds every row in memory before any file is
                        // written; the result is in the first table.
                        var ds = new DataSet();
                        using (var adapter = new OracleDataAdapter(cmd))
                        {
                            adapter.Fill(ds);
                        }

                        // No rows, for example an ID with no scripts, still produces an empty
                        // manifest.mf.
                        foreach (DataRow item in ds.Tables[0].Rows)
                        {
                            // Columns are read by position in the order of the SELECT: 0 is
                            // CATEGORY, 1 is NAME and 2 is SCRIPT.
                            var dir = item[0].ToString();
                            var name = item[1].ToString();
                            manifest.Append(dir);
                            manifest.Append(Path.DirectorySeparatorChar);
                            manifest.Append(name);
                            manifest.Append(Environment.NewLine);

                            // A NULL SCRIPT arrives as DBNull, so the as-cast yields null and the
                            // row is skipped like an empty one.
                            byte[] blob = item[2] as byte[];
                            if (blob != null && blob.Length > 0)
                            {
                                // The category becomes a subdirectory of outputDirectory, created
                                // the first time it is needed.
                                var dirPath = Path.Combine(outputDirectory, dir);
                                if (!Directory.Exists(dirPath))
                                {
                                    Directory.CreateDirectory(dirPath);
                                }

                                // Unzip reverses the Zip applied when the record was stored. An
                                // existing file with the same name is overwritten.
                                await File.WriteAllTextAsync(Path.Combine(dirPath, name), StringCompressor.Unzip(blob)).ConfigureAwait(continueOnCapturedContext: false);
                            }
                        }
                    }

                    // Written after the loop, once every script has been written, and placed
                    // directly in outputDirectory.
                    await File.WriteAllTextAsync(Path.Combine(outputDirectory, "manifest.mf"), manifest.ToString()).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            catch (Exception)
            {
                // The exception is not passed to the log call but is rethrown unchanged.
                Logger.LogError("Failed to extract compensation files");
                throw;
            }
        }

        /// <summary>
        /// SQL Server counterpart with the same file and manifest handling; only the query syntax
        /// and the adapter type differ.
        /// </summary>
        private static async Task ExtractMicrosoftCompensationRecords(
            int historyId, 
            IConnectionProvider connectionProvider, 
            string outputDirectory, 
            Options options)
        {
            var reversalTable = GetMicrosoftQualifiedTableName(options.AuditReversalTableName, options);

            try
            {
                using (var connection = await connectionProvider.GetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false))
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    // Brackets quote the column names, and rows come back ordered by SEQUENCE as
                    // in the Oracle query.
                    var cmdString = $"SELECT [CATEGORY], [NAME], [SCRIPT] FROM {reversalTable} WHERE ID = @Id ORDER BY [SEQUENCE] ASC";
                    var manifest = new StringBuilder();

                    var cmd = new SqlCommand(cmdString, connection as SqlConnection);
                    await using (cmd.ConfigureAwait(continueOnCapturedContext: false))
                    {
                        cmd.Parameters.Add("Id", SqlDbType.Int).Value = historyId;

                        var ds = new DataSet();
                        using (var adapter = new SqlDataAdapter(cmd))
                        {
                            adapter.Fill(ds);
                        }

                        // Same per-row handling as the Oracle path: a manifest line for every row,
                        // and a file only for a non-empty SCRIPT.
                        foreach (DataRow item in ds.Tables[0].Rows)
                        {
                            var dir = item[0].ToString();
                            var name = item[1].ToString();
                            manifest.Append(dir);
                            manifest.Append(Path.DirectorySeparatorChar);
                            manifest.Append(name);
                            manifest.Append(Environment.NewLine);

                            // A NULL SCRIPT becomes DBNull in the DataSet and fails the byte[]
                            // cast, so nothing is written for that row.
                            byte[] blob = item[2] as byte[];
                            if (blob != null && blob.Length > 0)
                            {
                                var dirPath = Path.Combine(outputDirectory, dir);
                                if (!Directory.Exists(dirPath))
                                {
                                    Directory.CreateDirectory(dirPath);
                                }

                                await File.WriteAllTextAsync(Path.Combine(dirPath, name), StringCompressor.Unzip(blob)).ConfigureAwait(continueOnCapturedContext: false);
                            }
                        }
                    }

                    // manifest.mf goes in outputDirectory itself, next to the category
                    // subdirectories.
                    await File.WriteAllTextAsync(Path.Combine(outputDirectory, "manifest.mf"), manifest.ToString()).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            catch (Exception)
            {
                // Only a fixed message is logged, and the exception is rethrown unchanged.
                Logger.LogError("Failed to extract compensation files");
                throw;
            }
        }
#pragma warning restore CA1031 // Do not catch general exception types
    }
}
