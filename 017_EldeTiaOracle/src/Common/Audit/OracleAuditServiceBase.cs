/*
 * Provides the shared Oracle audit behaviour. One method builds and runs a PL/SQL block that
 * creates the history, reversal and summary tables only where each is absent. Three public methods
 * screen their inputs before handing off to abstract hooks that subclasses implement, along with
 * SQL execution, history creation and extraction. The reversal, log and summary writes are all
 * skipped while AuditHistoryId is negative, so they depend on a usable history ID already being
 * set in the options.
 */
using EldeTia.Database.Audit;
using EldeTia.Core.Logging;
using EldeTia.Foundation.Database;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Threading.Tasks;

namespace EldeTia.Oracle.Common.Audit
{
    /// <summary>
    /// Oracle audit service base
    /// </summary>
    public abstract class OracleAuditServiceBase : IAuditService
    {
        /// <summary>
        /// Protected, so only derived Oracle audit services can construct it; it sets up no state
        /// of its own.
        /// </summary>
        protected OracleAuditServiceBase()
        {
            
        }

        /// <summary>
        /// Per-instance logger that the guard clauses use to report why an audit write was skipped.
        /// </summary>
        private readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds one anonymous PL/SQL block and passes it to ExecuteNonQuery, so all three
        /// existence checks and creations run as a single command. Rerunning it leaves existing
        /// tables untouched, because each CREATE is guarded by a count from SYS.all_all_tables.
        /// </summary>
        public Task CreateTables(IAuditOptions auditOptions)
        {
            // Qualified, upper-cased name used in the DDL: schema 'deploy' and table
            // 'audit_history' give DEPLOY.AUDIT_HISTORY, while a blank schema leaves
            // AUDIT_HISTORY, created in the session's current schema.
            string auditHistoryLongName = (string.IsNullOrWhiteSpace(auditOptions.AuditSchema) ? auditOptions.AuditHistoryTableName : auditOptions.AuditSchema + "." + auditOptions.AuditHistoryTableName).ToUpperInvariant();
            // The existence check compares against the upper-cased bare name; the owner filter
            // uses the upper-cased schema, matching the upper-cased qualified names.
            string sqlFindAuditHistoryTable = $"SELECT count(*) into V_HT FROM SYS.all_all_tables where table_name = '{auditOptions.AuditHistoryTableName.ToUpper().Replace("'", "''")}'";
            // Without a schema the count is not limited by owner, so a same-named table visible
            // from any owner counts as existing.
            if (!string.IsNullOrWhiteSpace(auditOptions.AuditSchema)) { sqlFindAuditHistoryTable += $" and owner = '{auditOptions.AuditSchema.ToUpperInvariant().Replace("'", "''")}'"; }
            // The reversal and summary names follow the same qualification and upper-casing rule
            // as the history name.
            string auditReversalLongName = (string.IsNullOrWhiteSpace(auditOptions.AuditSchema) ? auditOptions.AuditReversalTableName : auditOptions.AuditSchema + "." + auditOptions.AuditReversalTableName).ToUpperInvariant();
            string sqlFindAuditReversalTable = $"SELECT count(*) into V_RT FROM SYS.all_all_tables where table_name = '{auditOptions.AuditReversalTableName.ToUpper().Replace("'", "''")}'";
            if (!string.IsNullOrWhiteSpace(auditOptions.AuditSchema)) { sqlFindAuditReversalTable += $" and owner = '{auditOptions.AuditSchema.ToUpperInvariant().Replace("'", "''")}'"; }
            string auditSummaryLongName = (string.IsNullOrWhiteSpace(auditOptions.AuditSchema) ? auditOptions.AuditSummaryTableName : auditOptions.AuditSchema + "." + auditOptions.AuditSummaryTableName).ToUpperInvariant();
            string sqlFindAuditSummaryTable = $"SELECT count(*) into V_ST FROM SYS.all_all_tables where table_name = '{auditOptions.AuditSummaryTableName.ToUpper().Replace("'", "''")}'";
            if (!string.IsNullOrWhiteSpace(auditOptions.AuditSchema)) { sqlFindAuditSummaryTable += $" and owner = '{auditOptions.AuditSchema.ToUpperInvariant().Replace("'", "''")}'"; }

            // The history table is created first because both later tables declare foreign keys to
            // its ID with ON DELETE CASCADE, so deleting a history row also removes its reversal
            // and summary rows. Constraint names use the bare table name (e.g. AUDIT_HISTORY_PK),
            // never the schema prefix. The DDL sits inside single-quoted EXECUTE IMMEDIATE strings
            // because PL/SQL cannot run CREATE TABLE directly.
            string createAuditRecord = $@"
                DECLARE
                V_HT int:=0;  
                V_RT int:=0;  
                V_ST int:=0;
                BEGIN
                    {sqlFindAuditHistoryTable};
                    if V_HT <= 0 then
                        EXECUTE IMMEDIATE '
                            CREATE TABLE {auditHistoryLongName} (
                                ID INTEGER GENERATED ALWAYS AS IDENTITY NOT NULL,
                                WORK_ITEM VARCHAR2(50) NOT NULL,
                                VERSION INTEGER NOT NULL,
                                ARTIFACT VARCHAR2(50) NOT NULL,
                                START_TIME TIMESTAMP NOT NULL,
                                END_TIME TIMESTAMP NULL,
                                LOG_OUTPUT BLOB NULL,
                                REVERSAL_ID INTEGER NULL,
                                STATUS CHAR(1) NULL,
                                CONSTRAINT {auditOptions.AuditHistoryTableName.ToUpperInvariant() + "_PK"} PRIMARY KEY (ID)
                            )';
                    end if;
                    {sqlFindAuditReversalTable};
                    if V_RT <= 0 then
                        EXECUTE IMMEDIATE '
                            CREATE TABLE {auditReversalLongName} (
                                ID INTEGER NOT NULL,
                                SEQUENCE INTEGER NOT NULL,
                                CATEGORY VARCHAR2(100) NOT NULL,
                                NAME VARCHAR2(100) NOT NULL,
                                SCRIPT BLOB NULL,
                                CONSTRAINT {auditOptions.AuditReversalTableName.ToUpperInvariant() + "_PK"} PRIMARY KEY (ID, SEQUENCE),
                                CONSTRAINT {auditOptions.AuditReversalTableName.ToUpperInvariant() + "_FK1"} FOREIGN KEY (ID) REFERENCES {auditHistoryLongName} (ID) ON DELETE CASCADE
                            )';
                    end if;
                    {sqlFindAuditSummaryTable};
                    if V_ST <= 0 then
                        EXECUTE IMMEDIATE '
                            CREATE TABLE {auditSummaryLongName} (
                                ID INTEGER NOT NULL,
	                            TABLE_NAME VARCHAR2(255) NOT NULL,
	                            INSERTED INTEGER NOT NULL,
	                            UPDATED INTEGER NOT NULL,
	                            DELETED INTEGER NOT NULL,
                                CONSTRAINT {auditOptions.AuditSummaryTableName.ToUpperInvariant() + "_PK"} PRIMARY KEY (ID, TABLE_NAME),
                                CONSTRAINT {auditOptions.AuditSummaryTableName.ToUpperInvariant() + "_FK1"} FOREIGN KEY (ID) REFERENCES {auditHistoryLongName} (ID) ON DELETE CASCADE
                            )';
                    end if;
                END;
                ";
            // The subclass decides the connection on which the block runs.
            return ExecuteNonQuery(createAuditRecord);
        }

        /// <summary>
        /// Records a reversal script against the current history ID only when auditing is enabled,
        /// a reversal table is named and the ID is non-negative. Otherwise it logs and returns
        /// without touching the database.
        /// </summary>
        public async Task CreateAuditReversalRecord(string filepath, int sequence, string category, IAuditOptions auditOptions)
        {
            // Built before any check so the skip messages can name the file; a null or empty path
            // throws here even when auditing is disabled.
            FileInfo fileInfo = new FileInfo(filepath);

            if (auditOptions.AuditEnabled)
            {
                if (string.IsNullOrWhiteSpace(auditOptions.AuditReversalTableName))
                {
                    Logger.LogInformation($"Ignoring audit of reversal script {fileInfo.Name} as reversal table not specified");
                    return;
                }
                // Only negative IDs are rejected; an ID of zero passes through to the insert.
                if (auditOptions.AuditHistoryId < 0)
                {
                    Logger.LogInformation($"Invalid audit id {auditOptions.AuditHistoryId}, compensation file ignored for file '{fileInfo.Name}'");
                    return;
                }                

                // The subclass performs the insert with the already validated file, sequence and
                // category.
                await this.CreateOracleAuditReversalRecord(fileInfo, sequence, category, auditOptions);                             
            }
        }

        /// <summary>
        /// Unlike the reversal path, this does not consult AuditEnabled. A named history table and
        /// a non-negative AuditHistoryId are the only conditions for storing the log bytes and the
        /// error flag.
        /// </summary>
        public async Task UpdateAuditRecordWithLogOutput(byte[] logOutput, bool hasErrors, IAuditOptions auditOptions)
        {
            if (string.IsNullOrWhiteSpace(auditOptions.AuditHistoryTableName))
            {
                Logger.LogDebug($"Ignoring audit as history table not specified");
                return;
            }
            // The log message treats a negative ID as auditing being off, so callers signal
            // "disabled" through the ID itself.
            if (auditOptions.AuditHistoryId < 0)
            {
                Logger.LogDebug("Auditing not enabled, log output will not be stored");
                return;
            }

            await UpdateOracleAuditRecordWithLogOutput(logOutput, hasErrors, auditOptions);
            return;
        }

        /// <summary>
        /// Stores per-table insert, update and delete counts under the same two conditions,
        /// checking the summary table name instead of the history one.
        /// </summary>
        public async Task CreateDeploymentSummary(DeploymentSummary deploymentSummary, IAuditOptions auditOptions)
        {
            if (string.IsNullOrWhiteSpace(auditOptions.AuditSummaryTableName))
            {
                Logger.LogDebug($"Ignoring audit as summary table not specified");
                return;
            }
            if (auditOptions.AuditHistoryId < 0)
            {
                Logger.LogDebug("Auditing not enabled, log summary will not be stored");
                return;
            }

            await this.CreateOracleDeploymentSummary(deploymentSummary, auditOptions);
            return;
        }

        public abstract Task ExtractCompensationRecords(string outputDirectory, IAuditOptions auditOptions);

        protected abstract Task CreateOracleDeploymentSummary(DeploymentSummary deploymentSummary, IAuditOptions auditOptions);

        protected abstract Task UpdateOracleAuditRecordWithLogOutput(byte[] logOutput, bool hasErrors, IAuditOptions auditOptions);

        /// <summary>
        /// Returns an int for the created history record; the guarded methods above only compare
        /// AuditHistoryId and never call this themselves.
        /// </summary>
        public abstract Task<int> CreateAuditHistoryRecord(string workItem, IAuditOptions auditOptions);

        protected abstract Task CreateOracleAuditReversalRecord(FileInfo fileInfo, int sequence, string category, IAuditOptions auditOptions);

        /// <summary>
        /// Used by CreateTables to run the generated block; the base class never opens a connection
        /// itself.
        /// </summary>
        protected abstract Task ExecuteNonQuery(string sql);
    }
}
