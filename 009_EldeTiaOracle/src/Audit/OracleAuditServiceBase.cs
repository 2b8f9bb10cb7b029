/*
 * Implements the Oracle side of deployment auditing that concrete audit services build on. It
 * creates the history, reversal and summary tables when they are missing, and it passes reversal
 * scripts, log output and deployment summaries to abstract database methods once the option checks
 * pass. Configured names are run through ParseAuditIdentifier, which yields a SQL-ready form and a
 * data-dictionary form. CreateTables uses both forms to build one PL/SQL block for the subclass's
 * ExecuteNonQuery. The three forwarding methods log and return early when the table name they need
 * is blank or AuditHistoryId is negative, so subclasses receive only calls that pass these checks.
 */
#region üì¶ Using Directives

using Microsoft.Extensions.Logging;

using EldeTia.Common.Logging;
using EldeTia.Common.Model;
using EldeTia.Database.Audit;
using EldeTia.Foundation.Database;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

#endregion

namespace EldeTia.Oracle.Audit
{
    public abstract class OracleAuditServiceBase : IAuditService
    {
        #region ü™µ Fields

        /// <summary>
        /// Filled once per instance from LogManager, and used only for the skip messages the guard
        /// clauses write.
        /// </summary>
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region üîì Protected Constructors

        /// <summary>
        /// Protected, so only subclasses that supply the abstract database operations can create an
        /// instance.
        /// </summary>
        protected OracleAuditServiceBase() { }

        #endregion
        #region üå≥ Abstract methods

        #region üåê IAuditService

        #region ‚öôÔ∏è Methods

        #region üîì C

        public abstract Task<Manifest> ExtractCompensationRecords(string outputDirectory, IAuditOptions auditOptions);

        #endregion

        #region üîê O

        /// <summary>
        /// Called only from CreateDeploymentSummary, after the summary table name and the history
        /// id have been checked.
        /// </summary>
        protected abstract Task CreateOracleDeploymentSummary(DeploymentSummary deploymentSummary, IAuditOptions auditOptions);

        #endregion

        #region üîê U

        /// <summary>
        /// Called only from UpdateAuditRecordWithLogOutput, after the history table name and the
        /// history id have been checked.
        /// </summary>
        protected abstract Task UpdateOracleAuditRecordWithLogOutput(byte[] logOutput, bool hasErrors, IAuditOptions auditOptions);
        
        #endregion

        #endregion
        
        #endregion
        #endregion
        #region üß≠ Methods
        #region üåê IOracleAuditService

        #region üîì C

        /// <summary>
        /// Create the standard 3 EldeTia AUDIT tables if they dont already exist.
        /// - HISTORY
        /// - REVERSAL
        /// - SUMMARY
        /// </summary>
        /// <param name="auditOptions"></param>
        /// <returns></returns>
        public Task CreateTables(IAuditOptions auditOptions)
        {
            // All three table names are required: a blank one makes ParseAuditIdentifier throw
            // ArgumentException before any SQL is built.
            AuditIdentifier auditHistoryTableName = ParseAuditIdentifier(auditOptions.AuditHistoryTableName, nameof(auditOptions.AuditHistoryTableName));
            AuditIdentifier auditReversalTableName = ParseAuditIdentifier(auditOptions.AuditReversalTableName, nameof(auditOptions.AuditReversalTableName));
            AuditIdentifier auditSummaryTableName = ParseAuditIdentifier(auditOptions.AuditSummaryTableName, nameof(auditOptions.AuditSummaryTableName));
            // The schema is optional. Without it, the existence checks below match table_name in
            // the session's current schema only.
            var auditSchemaName = string.IsNullOrWhiteSpace(auditOptions.AuditSchema)
                ? (AuditIdentifier?)null
                : ParseAuditIdentifier(auditOptions.AuditSchema, nameof(auditOptions.AuditSchema));
            // With a schema the name becomes, for example, APP.AUDIT_HISTORY; without one it stays
            // unqualified.
            string historyTable = auditSchemaName == null
                ? auditHistoryTableName.Sql
                : auditSchemaName.Value.Sql + "." + auditHistoryTableName.Sql;
            // Compares against DictionaryName, the unquoted form in which the data dictionary
            // stores names, because the quoted SQL form would never match table_name.
            string sqlHistoryTableExists = "SELECT count(*) into V_HT FROM SYS.all_all_tables where table_name = '" + auditHistoryTableName.DictionaryName + "'";
            if (auditSchemaName != null) sqlHistoryTableExists += " and owner = '" + auditSchemaName.Value.DictionaryName + "'";
            else sqlHistoryTableExists += " and owner = SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA')";
            string reversalTable = auditSchemaName == null
                ? auditReversalTableName.Sql
                : auditSchemaName.Value.Sql + "." + auditReversalTableName.Sql;
            string sqlReversalTableExists = "SELECT count(*) into V_RT FROM SYS.all_all_tables where table_name = '" + auditReversalTableName.DictionaryName + "'";
            if (auditSchemaName != null) sqlReversalTableExists += " and owner = '" + auditSchemaName.Value.DictionaryName + "'";
            else sqlReversalTableExists += " and owner = SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA')";
            string summaryTable = auditSchemaName == null
                ? auditSummaryTableName.Sql
                : auditSchemaName.Value.Sql + "." + auditSummaryTableName.Sql;
            string sqlSummaryTableExists = "SELECT count(*) into V_ST FROM SYS.all_all_tables where table_name = '" + auditSummaryTableName.DictionaryName + "'";
            if (auditSchemaName != null) sqlSummaryTableExists += " and owner = '" + auditSchemaName.Value.DictionaryName + "'";
            else sqlSummaryTableExists += " and owner = SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA')";

            // Builds an anonymous block that creates each table only if its count is zero, so the
            // method can be run again. History is created first because the reversal and summary
            // foreign keys reference its ID. ON DELETE CASCADE means that deleting a history row
            // removes its reversal and summary rows.
            string sql = $@"
                DECLARE
                V_HT int:=0;  
                V_RT int:=0;  
                V_ST int:=0;
                BEGIN
                    {sqlHistoryTableExists};
                    if V_HT <= 0 then
                        EXECUTE IMMEDIATE '
                            CREATE TABLE {historyTable} (
                                ID INTEGER GENERATED ALWAYS AS IDENTITY NOT NULL,
                                WORK_ITEM VARCHAR2(50) NOT NULL,
                                VERSION INTEGER NOT NULL,
                                ARTIFACT VARCHAR2(50) NOT NULL,
                                START_TIME TIMESTAMP NOT NULL,
                                END_TIME TIMESTAMP NULL,
                                LOG_OUTPUT BLOB NULL,
                                REVERSAL_ID INTEGER NULL,
                                STATUS CHAR(1) NULL,
                                CONSTRAINT {GetConstraintName(auditHistoryTableName, "_PK")} PRIMARY KEY (ID)
                            )';
                    end if;
                    {sqlReversalTableExists};
                    if V_RT <= 0 then
                        EXECUTE IMMEDIATE '
                            CREATE TABLE {reversalTable} (
                                ID INTEGER NOT NULL,
                                SEQUENCE INTEGER NOT NULL,
                                CATEGORY VARCHAR2(100) NOT NULL,
                                NAME VARCHAR2(100) NOT NULL,
                                SCRIPT BLOB NULL,
                                CONSTRAINT {GetConstraintName(auditReversalTableName, "_PK")} PRIMARY KEY (ID, SEQUENCE),
                                CONSTRAINT {GetConstraintName(auditReversalTableName, "_FK1")} FOREIGN KEY (ID) REFERENCES {historyTable} (ID) ON DELETE CASCADE
                            )';
                    end if;
                    {sqlSummaryTableExists};
                    if V_ST <= 0 then
                        EXECUTE IMMEDIATE '
                            CREATE TABLE {summaryTable} (
                                ID INTEGER NOT NULL,
	                            TABLE_NAME VARCHAR2(255) NOT NULL,
	                            INSERTED INTEGER NOT NULL,
	                            UPDATED INTEGER NOT NULL,
	                            DELETED INTEGER NOT NULL,
                                CONSTRAINT {GetConstraintName(auditSummaryTableName, "_PK")} PRIMARY KEY (ID, TABLE_NAME),
                                CONSTRAINT {GetConstraintName(auditSummaryTableName, "_FK1")} FOREIGN KEY (ID) REFERENCES {historyTable} (ID) ON DELETE CASCADE
                            )';
                    end if;
                END;
                ";
            // Returns the subclass's task unawaited, so any database error surfaces to whoever
            // awaits CreateTables.
            return ExecuteNonQuery(sql);
        }

        #endregion

        #region üîì C

        public abstract Task<int> CreateAuditHistoryRecord(string workItem, IAuditOptions auditOptions);

        /// <summary>
        /// The FileInfo is only used for its Name in log messages and is handed on to the subclass.
        /// </summary>
        public async Task CreateAuditReversalRecord(string filepath, int sequence, string category, IAuditOptions auditOptions)
        {
            FileInfo fileInfo = new FileInfo(filepath);
            // Unlike the other forwarding methods, this one also requires AuditEnabled to be true.
            // When it is false or null, nothing is written or logged.
            if (auditOptions.AuditEnabled == true)
            {
                if (String.IsNullOrWhiteSpace(auditOptions.AuditReversalTableName))
                {
                    _logger.LogInformation("Ignoring audit of reversal script {FileName} as reversal table not specified", fileInfo.Name);
                    return;
                }
                // A negative id means there is no history row to attach the script to. Zero and
                // positive ids pass.
                if (auditOptions.AuditHistoryId < 0)
                {
                    _logger.LogInformation($"Invalid audit id {auditOptions.AuditHistoryId}, compensation file ignored for file '{fileInfo.Name}'");
                    return;
                }
                await CreateOracleAuditReversalRecord(fileInfo, sequence, category, auditOptions );
            }
        }

        protected abstract Task CreateOracleAuditReversalRecord(FileInfo fileInfo, int sequence, string category, IAuditOptions auditOptions); 
     
        #endregion

        #region üîì E

        /// <summary>
        /// CreateTables is its only caller here, passing the whole PL/SQL block as one statement.
        /// </summary>
        protected abstract Task ExecuteNonQuery(string sql);

        #endregion

        #region üîì U

        public async Task UpdateAuditRecordWithLogOutput(byte[] logOutput, bool hasErrors, IAuditOptions auditOptions)
        {
            if (String.IsNullOrWhiteSpace(auditOptions.AuditHistoryTableName))
            {
                _logger.LogDebug("Ignoring audit as history table not specified");
                return;
            }
            if (auditOptions.AuditHistoryId < 0)
            {
                _logger.LogDebug("Auditing not enabled, log output will not be stored");
                return;
            }
            await UpdateOracleAuditRecordWithLogOutput(logOutput, hasErrors, auditOptions);
        }

        public async Task CreateDeploymentSummary(DeploymentSummary deploymentSummary, IAuditOptions auditOptions)
        {
            if (String.IsNullOrWhiteSpace(auditOptions.AuditSummaryTableName))
            {
                _logger.LogDebug("Ignoring audit as summary table not specified");
                return;
            }
            if (auditOptions.AuditHistoryId < 0)
            {
                _logger.LogDebug("Auditing not enabled, log summary will not be stored");
                return;
            }
            await CreateOracleDeploymentSummary(deploymentSummary, auditOptions);
        }

        #endregion

        #endregion
        #endregion
        #region üìò Static methods

       /// <summary>
       /// Returns only the SQL form of the name and throws ArgumentException, tagged with
       /// paramName, for blank or rejected input.
       /// </summary>
       protected static string ValidateAuditIdentifier(string identifier, string paramName) => ParseAuditIdentifier(identifier, paramName).Sql;

       /// <summary>
       /// A blank schema gives no prefix. Otherwise the result is schema.table, and schema errors
       /// are always reported under the parameter name AuditSchema.
       /// </summary>
       protected static string GetQualifiedTableName(string schema, string tableName, string paramName)
        {
            var table = ValidateAuditIdentifier(tableName,paramName);
            var owner = string.IsNullOrWhiteSpace(schema)
                ? string.Empty
                : ValidateAuditIdentifier(schema, "AuditSchema") + ".";
            return $"{owner}{table}";
        }

/// <summary>
/// Each dot-separated part is handled separately. A part that OracleIdentifier.IsValid accepts is
/// upper-cased in both forms. A part already in double quotes keeps its quotes in Sql and loses
/// them in DictionaryName. Any other part is checked and then wrapped in quotes. For example,
/// app."My Log" yields APP."My Log" and APP.My Log, provided app passes IsValid.
/// </summary>
private static AuditIdentifier ParseAuditIdentifier(string identifier, string paramName)
{
    if (string.IsNullOrWhiteSpace(identifier))
    {
        throw new ArgumentException("Invalid Oracle identifier: " + identifier, paramName);
    }

    var tableParts = new List<string>();
    var dictionaryParts = new List<string>();

    foreach (var part in SplitQualifiedName(identifier))
    {
        if (OracleIdentifier.IsValid(part))
        {
            var normalized = part.ToUpperInvariant();

            tableParts.Add(normalized);
            dictionaryParts.Add(normalized);
        }
        else if (part.Length > 2 &&
                 part[0] == '"' &&
                 part[^1] == '"')
        {
            var rawBody = part[1..^1];

            ValidateQuotedBody(identifier, rawBody, paramName);

            tableParts.Add(part);
            dictionaryParts.Add(rawBody);
        }
        else
        {
            // Also catches empty parts from inputs such as APP..LOG or a trailing dot, since a
            // zero-length body throws.
            ValidateQuotedBody(identifier, part, paramName);

            tableParts.Add(
                new StringBuilder()
                    .Append('"')
                    .Append(part)
                    .Append('"')
                    .ToString());

            dictionaryParts.Add(part);
        }
    }

    return new AuditIdentifier(
        string.Join('.', tableParts),
        string.Join('.', dictionaryParts));
}

        /// <summary>
        /// Splits only on dots outside double quotes. In APP."A.B" the split gives APP and "A.B".
        /// An unclosed quote keeps the rest of the string as one part.
        /// </summary>
        private static IEnumerable<string> SplitQualifiedName(string identifier)
        {
            int start = 0;
            bool quoted = false;

            for (int i = 0; i < identifier.Length; i++)
            {
                if (identifier[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (identifier[i] == '.' && !quoted)
                {
                    yield return identifier[start..i];
                    start = i + 1;
                }
            }

            yield return identifier[start..];
        }

        /// <summary>
        /// Bodies must be 1 to 128 characters with no quotes and no control characters. Single
        /// quotes are excluded because names are placed inside single-quoted SQL literals and
        /// EXECUTE IMMEDIATE strings.
        /// </summary>
        private static void ValidateQuotedBody(string identifier, string body, string paramName)
        {
            if (body.Length < 1 ||
                body.Length > 128 ||
                body.Contains('"') ||
                body.Contains('\'') ||
                body.Any(char.IsControl))
            {
                throw new ArgumentException(
                    "Invalid Oracle identifier: " + identifier,
                    paramName);
            }
        }

       /// <summary>
       /// Appends the suffix to the dictionary name, so AUDIT_HISTORY gives AUDIT_HISTORY_PK. When
       /// IsValid rejects the result, the name is quoted and Oracle then uses it exactly as
       /// written.
       /// </summary>
       private static string GetConstraintName(AuditIdentifier table, string suffix)
        {
            var candidate = table.DictionaryName + suffix;
            return OracleIdentifier.IsValid(candidate)
                ? candidate
                : "\"" + candidate + "\"";
        }

#endregion

        /// <summary>
        /// Holds the two forms of one parsed name: Sql for placing in statements, DictionaryName
        /// for comparing with data-dictionary columns.
        /// </summary>
        private readonly record struct AuditIdentifier(string Sql, string DictionaryName);

    }
}
