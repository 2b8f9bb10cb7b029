/*
 * Runs SQL against Oracle for one named connection, creating a fresh connection from the shared
 * builder for each operation and disposing it when the operation ends. ExecuteNonQuery and
 * ExecuteQuery run a single statement, optionally forwarding server info messages to a handler
 * that is attached only for that call. ExecuteScripts is the deployment path. It opens one
 * connection, applies the schema and enables DBMS_OUTPUT, then runs every script inside one
 * transaction, splitting each script into commands with GetScriptParts. After each script it
 * drains server output through OracleDeploymentLogging, and at the end it commits or rolls back
 * according to errors and the commit mode. ConnectionSummary is filled from the first connection
 * opened and reused after that.
 */
namespace EldeTia.Oracle.Core
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics.CodeAnalysis;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;
    using Oracle.ManagedDataAccess.Client;
    using EldeTia.Database.Exceptions;
    using EldeTia.Foundation;
    using EldeTia.Foundation.Database;
    using EldeTia.Foundation.Database.Exceptions;
    using EldeTia.Foundation.Database.Interfaces;
    using EldeTia.Core.Models.Interfaces;

    [ExcludeFromCodeCoverage]
    public class OracleDatabaseSession : IDatabaseSession
    {
        /// <summary>
        /// Shared with the provider that created this session. GetOracleConnection reads the wallet
        /// and TNS admin directories back from it.
        /// </summary>
        private readonly OracleConnectionStringBuilder _connectionStringBuilder;
        /// <summary>
        /// Query that TestConnection runs to prove the session can execute SQL, not just log in.
        /// </summary>
        private readonly string TEST_SQL = "SELECT 1 FROM DUAL";
        /// <summary>
        /// Empty by default, in which case ExecuteScripts skips the schema switch. Only
        /// ExecuteScripts applies this value.
        /// </summary>
        private string _schemaName = string.Empty;


        public DatabaseVendor DatabaseVendor => DatabaseVendor.Oracle;
        public string SchemaName { get => _schemaName; set => _schemaName = value; }
        public string ApplicationName { get; }
        public string ConnectionSummary { get; private set; }
        public string ConnectionName { get; set; }

        
        public OracleDatabaseSession(OracleConnectionStringBuilder connectionStringBuilder, string connectionName, string applicationName = null)
        {
            ConnectionName = connectionName;
            _connectionStringBuilder = connectionStringBuilder;
            ApplicationName = applicationName;
        }


        public void ExecuteNonQuery(string sql)
        {
            ExecuteNonQuery(sql, null);
        }


        /// <summary>
        /// Opens a new connection for this one statement. The caller's handler is attached only
        /// while the command runs and is detached in finally, even if the command throws, before
        /// the connection is disposed.
        /// </summary>
        public void ExecuteNonQuery(string sql, OracleInfoMessageEventHandler msgHandler)
        {
            using (var connection = GetOracleConnection())
            {
                connection.Open();
                InitializeConnectionSummary(connection);

                OracleInfoMessageEventHandler infoMessageEventHandler = null;

                if (msgHandler != null)
                {
                    infoMessageEventHandler = msgHandler;
                }

                try
                {
                    if (infoMessageEventHandler != null)
                    {
                        connection.InfoMessage += infoMessageEventHandler;
                    }
                    using (var command = new OracleCommand(sql, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                finally
                {
                    if (infoMessageEventHandler != null)
                    {
                        connection.InfoMessage -= infoMessageEventHandler;
                    }
                }
            }
        }


        public DataSet ExecuteQuery(string query)
        {
            return ExecuteQuery(query, null);
        }
        /// <summary>
        /// Exactly one trailing semicolon is removed because Oracle rejects a plain SQL statement
        /// that ends in one. For example, "SELECT * FROM T; " becomes "SELECT * FROM T". A null
        /// query throws at Trim.
        /// </summary>
        public DataSet ExecuteQuery(string query, OracleInfoMessageEventHandler msgHandler)
        {
            var trimmedQuery = query.Trim();
            if( trimmedQuery.EndsWith(";"))
                trimmedQuery = trimmedQuery.Substring(0, trimmedQuery.Length - 1);

            using (var connection = GetOracleConnection())
            {
                connection.Open();
                InitializeConnectionSummary(connection);

                OracleInfoMessageEventHandler infoMessageEventHandler = null;

                if (msgHandler != null)
                {
                    infoMessageEventHandler = msgHandler;
                }

                try
                {
                    if (infoMessageEventHandler != null)
                    {
                        connection.InfoMessage += infoMessageEventHandler;
                    }

                    using (var command = new OracleCommand(trimmedQuery, connection))
                    {
                        using (var adapter = new OracleDataAdapter(command))
                        {
                            var ds = new DataSet();
                            // Fill puts each result set into a table of the new DataSet, which
                            // stays readable after the connection is disposed.
                            adapter.Fill(ds);
                            return ds;
                        }
                    }
                }
                finally
                {
                    if (infoMessageEventHandler != null)
                    {
                        connection.InfoMessage -= infoMessageEventHandler;
                    }
                }
            }
        }


        /// <summary>
        /// The connection comes back unopened; the caller opens and disposes it.
        /// </summary>
        public System.Data.Common.DbConnection GetConnection()
        {
            return GetOracleConnection();
        }


        /// <summary>
        /// Creates the connection but does not open it. Wallet and TNS admin are copied from the
        /// builder only when they are not blank.
        /// </summary>
        private OracleConnection GetOracleConnection()
        {
            var connection = new OracleConnection(_connectionStringBuilder.ConnectionString);
            if (!string.IsNullOrWhiteSpace(_connectionStringBuilder.WalletLocation))
            {
                connection.WalletLocation = _connectionStringBuilder.WalletLocation;
            }

            if (!string.IsNullOrWhiteSpace(_connectionStringBuilder.TnsAdmin))
            {
                connection.TnsAdmin = _connectionStringBuilder.TnsAdmin;
            }

            return connection;
        }


        /// <summary>
        /// Opens a connection, runs SELECT 1 FROM DUAL and reads every row. If anything fails, the
        /// pool for this connection string is cleared so pooled connections are not reused after
        /// the failure. The error is then rethrown and wrapped in DatabaseConnectionException.
        /// </summary>
        public void TestConnection()
        {
            try
            {
                using (var connection = GetOracleConnection())
                {
                    try
                    {
                        connection.Open();
                        InitializeConnectionSummary(connection);

                        using (var command = new OracleCommand(TEST_SQL, connection))
                        {
                            using (OracleDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        if (connection != null)
                        {
                            // ClearPool empties the connection pool belonging to this connection's
                            // connection string.
                            OracleConnection.ClearPool(connection);
                        }

                        throw;
                    }
                }
            }
            catch (OracleException exception)
            {
                // Both catch branches build the same wrapper. Its message prefers the inner
                // exception's text when there is one.
                throw new DatabaseConnectionException($"{exception.InnerException?.Message ?? exception.Message}", exception);
            }
            catch (Exception exception)
            {
                throw new DatabaseConnectionException($"{exception.InnerException?.Message ?? exception.Message}", exception);
            }
        }


        /// <summary>
        /// Nothing is closed directly: the throwaway connection only identifies which pool to
        /// clear, which releases the idle pooled connections for this connection string.
        /// </summary>
        public void Close()
        {
            using (var connection = GetOracleConnection())
            {
                OracleConnection.ClearPool(connection);
            }
        }


        /// <summary>
        /// Splits a script into separately executed commands: statements before the first BEGIN, a
        /// single block from that BEGIN (or from the DECLARE or CREATE PROCEDURE, FUNCTION or
        /// TRIGGER line that opens it) through the last END;, then statements after it. With no
        /// BEGIN or no END; the whole script is one command.
        /// </summary>
        private string[] GetScriptParts(string script)
        {
            var parts = new List<string>();

            // Plain case-insensitive substring searches over the whole script, so text inside
            // comments or string literals counts as well.
            var startIndex = script.IndexOf("BEGIN", StringComparison.OrdinalIgnoreCase);
            var stopIndex = script.LastIndexOf("END;", StringComparison.OrdinalIgnoreCase);

            if (startIndex < 0 || stopIndex < 0)
            {
                parts.Add(script);
                return parts.ToArray();
            }

            // The header search looks only at text before BEGIN, and Multiline lets ^ match at any
            // line start. The first matching line becomes the block's start. For example, "CREATE
            // OR REPLACE PROCEDURE p AS\nBEGIN\nNULL;\nEND;" moves startIndex to 0, so the whole
            // text is one part.
            var header = Regex.Match(script.Substring(0, startIndex), @"^[ \t]*(DECLARE|CREATE\s+(OR\s+REPLACE\s+)?(PROCEDURE|FUNCTION|TRIGGER))\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (header.Success)
            {
                startIndex = header.Index;
            }

            string s1 = script.Substring(0, startIndex);
            var currentString = new StringBuilder();

            // Leading text is gathered line by line. Lines starting with --, blank lines and the
            // SET SERVEROUTPUT lines are dropped, and a line ending in ; closes a statement with
            // that ; removed. For example, "INSERT INTO t\nVALUES (1);" yields "INSERT INTO
            // t\nVALUES (1)". Leading text that never reaches a ; is not added as a part.
            var lines = s1.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                var trimmedLine = line.Trim();
                if (!trimmedLine.StartsWith("--") && !string.IsNullOrWhiteSpace(trimmedLine) && !IgnoredStatements.Contains(trimmedLine.Replace(" ", "").ToUpper()))
                {
                    currentString.Append(trimmedLine);
                    currentString.Append("\n");
                    if (trimmedLine.EndsWith(";"))
                    {
                        parts.Add(currentString.ToString().TrimEnd().TrimEnd(';'));
                        currentString.Clear();
                    }
                }
            }

            // The +4 is the length of "END;", so the block keeps its terminator, which PL/SQL
            // needs. For example, startIndex 10 and stopIndex 50 give a 44-character part covering
            // indexes 10 to 53.
            parts.Add(script.Substring(startIndex, (stopIndex - startIndex) + 4));

            // Text after the last END; is split with the same line rules as the leading text.
            var s2 = script.Substring(stopIndex + 4);
            if (!string.IsNullOrEmpty(s2))
            {
                currentString.Clear();
                lines = s2.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                foreach (string line in lines)
                {
                    var trimmedLine = line.Trim();
                    if (!trimmedLine.StartsWith("--") && !string.IsNullOrWhiteSpace(trimmedLine) && !IgnoredStatements.Contains(trimmedLine.Replace(" ", "").ToUpper()))
                    {
                        currentString.Append(trimmedLine);
                        currentString.Append("\n");
                        if (trimmedLine.EndsWith(";"))
                        {
                            parts.Add(currentString.ToString().TrimEnd().TrimEnd(';'));
                            currentString.Clear();
                        }
                    }
                }
            }

            return parts.ToArray();
        }


        /// <summary>
        /// Lines are compared after removing spaces and upper-casing, so "set serveroutput on;"
        /// also matches. These are SQL*Plus commands, not SQL the server accepts.
        /// </summary>
        private static readonly List<string> IgnoredStatements = new List<string> { "SETSERVEROUTPUTON;", "SETSERVEROUTPUTOFF;" };
        /// <summary>
        /// Runs the scripts in order on one connection and one transaction, returning the summary
        /// built by OracleDeploymentLogging. Cancellation is checked before each script and each
        /// part. An early return leaves the transaction set, so the finally block rolls it back.
        /// The callback runs after every script, whether it succeeded or failed, and its exceptions
        /// are ignored.
        /// </summary>
        public DeploymentSummary ExecuteScripts(List<IScriptItem> scripts, CommitMode commitMode, ExecutionType type, CancellationToken cancellationToken, Action callback, ILogger logger, int statementTimeout)
        {
            if (logger == null)
            {
                logger = NullLogger.Instance;
            }

            OracleInfoMessageEventHandler eventHandler = null;
            OracleDeploymentLogging databaseLogging = null;

            using (var connection = GetOracleConnection())
            {
                OracleTransaction transaction = null;

                try
                {
                    connection.Open();
                    InitializeConnectionSummary(connection);

                    logger.LogInformation($"Database: {ConnectionSummary}");

                    // Same schema switch as the provider's, applied once before the transaction
                    // starts.
                    if (!string.IsNullOrWhiteSpace(_schemaName))
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = "BEGIN EXECUTE IMMEDIATE 'ALTER SESSION SET CURRENT_SCHEMA = ' || DBMS_ASSERT.SIMPLE_SQL_NAME(:schemaName); END;";
                            command.Parameters.Add(new OracleParameter("schemaName", _schemaName));
                            command.ExecuteNonQuery();
                        }

                        logger.LogInformation($"Schema: {_schemaName}");
                    }

                    // From here, server info messages on this connection are logged and their
                    // output is flushed into this summary.
                    databaseLogging = new OracleDeploymentLogging(logger) { DeploymentSummary = new DeploymentSummary(ConnectionSummary) };
                    eventHandler = databaseLogging.ConnectionContext_InfoMessage;
                    connection.InfoMessage += eventHandler;

                    logger.LogInformation("Starting transaction...");
                    transaction = connection.BeginTransaction();
                    try
                    {
                        // Enabling DBMS_OUTPUT makes PUT_LINE calls in the scripts buffer their
                        // lines, so Flush can read them with get_lines after each script.
                        using (var command = new OracleCommand("begin dbms_output.enable; end;", connection))
                        {
                            // A timeout of zero or less leaves the command's default timeout in
                            // place.
                            if (statementTimeout > 0)
                            {
                                command.CommandTimeout = statementTimeout;
                            }

                            command.ExecuteNonQuery();
                        }

                        foreach (var scriptItem in scripts)
                        {
                            try
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    logger.LogWarning("Canceling...");
                                    return databaseLogging.DeploymentSummary;
                                }

                                // The script item hears Log messages only while it runs, because
                                // its handler is removed again in finally.
                                databaseLogging.Log += scriptItem.OnError;

                                var sqlScript = scriptItem.Script;
                                // A missing file is logged. Under CreateOrUpdate the run stops
                                // here and the finally block rolls the transaction back.
                                if (!string.IsNullOrWhiteSpace(scriptItem.FilePath) && !System.IO.File.Exists(scriptItem.FilePath))
                                {
                                    logger.LogError($"File '{scriptItem.FilePath}' not found");
                                    if (ExecutionType.CreateOrUpdate.Equals(type))
                                    {
                                        return databaseLogging.DeploymentSummary;
                                    }
                                }

                                // The file is read as UTF-8 only when Script is empty, so a
                                // non-empty Script takes precedence over FilePath.
                                if (string.IsNullOrEmpty(sqlScript) && System.IO.File.Exists(scriptItem.FilePath))
                                {
                                    using (var sr = new System.IO.StreamReader(scriptItem.FilePath, System.Text.Encoding.UTF8))
                                    {
                                        sqlScript = sr.ReadToEnd();
                                    }
                                }

                                if (!string.IsNullOrEmpty(scriptItem.Context))
                                {
                                    logger.LogInformation($"Executing Script: {scriptItem.Context}");
                                }

                                var parts = GetScriptParts(sqlScript);

                                foreach (var part in parts)
                                {
                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        logger.LogWarning("Canceling...");
                                        return databaseLogging.DeploymentSummary;
                                    }

                                    using (var command = new OracleCommand(part, connection))
                                    {
                                        if (statementTimeout > 0)
                                        {
                                            command.CommandTimeout = statementTimeout;
                                        }

                                        command.ExecuteNonQuery();
                                    }
                                }

                                // Drains this script's DBMS_OUTPUT after all its parts have run,
                                // logging the lines and adding any row counts to the summary.
                                databaseLogging.Flush(connection);

                                if (!string.IsNullOrEmpty(scriptItem.Context))
                                {
                                    logger.LogInformation($"Completed Script: {scriptItem.Context}");
                                }
                            }
                            finally
                            {
                                databaseLogging.Log -= scriptItem.OnError;
                                try
                                {
                                    if (callback != null)
                                    {
                                        callback();
                                    }
                                }
                                catch (Exception)
                                {
                                    //  just quash it
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any exception ends the loop, so later scripts do not run. CreateOrUpdate
                        // returns here and the finally block rolls back; other types reach the
                        // error rollback branch below.
                        databaseLogging.DeploymentSummary.HasErrors = true;
                        logger.LogError(exception, exception.Message);
                        if (ExecutionType.CreateOrUpdate.Equals(type))
                        {
                            return databaseLogging.DeploymentSummary;
                        }
                    }

                    // Commits only when there are no errors and the mode is Commit. A clean run in
                    // any other mode is rolled back at warning level, and a run with errors is
                    // rolled back at error level. Clearing transaction tells the finally block
                    // there is nothing left to roll back.
                    if (!databaseLogging.DeploymentSummary.HasErrors &&
                        CommitMode.Commit.Equals(commitMode))
                    {
                        logger.LogInformation("Committing transaction...");
                        transaction?.Commit();

                        transaction = null;
                    }
                    else if (!databaseLogging.DeploymentSummary.HasErrors)
                    {
                        logger.LogWarning("Rolling back transaction...");
                        transaction?.Rollback();

                        transaction = null;
                    }
                    else
                    {
                        logger.LogError("Rolling back transaction...");
                        transaction?.Rollback();

                        transaction = null;
                    }
                }
                catch (Exception exception)
                {
                    // An ILoggedException is recorded in the summary as a single error with its
                    // message before being rethrown.
                    if(exception is ILoggedException loggedException)
                    {
                        databaseLogging.DeploymentSummary.NumberOfErrors = 1;
                        databaseLogging.DeploymentSummary.HasErrors = true;
                        databaseLogging.DeploymentSummary.Summary.AppendLine(loggedException.Message);
                    }

                    throw;
                }
                finally
                {
                    // Detaches the info handler and rolls back any transaction still open. This
                    // covers the early returns for cancellation, missing files and CreateOrUpdate
                    // errors.
                    connection.InfoMessage -= eventHandler;
                    if (transaction != null)
                    {
                        try
                        {
                            logger.LogError("Rolling back transaction...");
                            transaction.Rollback();
                        }
                        catch (Exception)
                        {
                            //  just quash it.  if we cannot roll it back it may have been committed
                        }
                    }
                }


                return databaseLogging.DeploymentSummary;
            }
        }


        /// <summary>
        /// Only the first call fills the summary, so it describes the first connection opened. It
        /// uses DataSource when set, otherwise host, database and instance names.
        /// </summary>
        private void InitializeConnectionSummary(OracleConnection connection)
        {
            if (string.IsNullOrWhiteSpace(ConnectionSummary))
            {
                ConnectionSummary = string.IsNullOrWhiteSpace(connection.DataSource)
                    ? $"Host : {connection.HostName} : Database {connection.DatabaseName} : Instance: {connection.InstanceName}"
                    : $"DataSource : {connection.DataSource}";
            }
        }
    }
}
