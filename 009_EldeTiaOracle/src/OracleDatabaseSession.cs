/*
 * Runs SQL against an Oracle database and deploys ordered batches of scripts inside one
 * transaction. Each public call builds its own connection through GetOracleConnection from the
 * stored connection string builder and disposes it when the call ends. The only state kept between
 * calls is ConnectionSummary, which the first opened connection fills in. Query and non-query
 * calls attach an optional info-message handler for the length of the call, and on failure pass
 * the exception to OracleReads.ClearPoolIfLost before rethrowing it. ExecuteScripts scans every
 * script up front for committing DDL, refuses a What If when it finds any, then runs each script
 * part in order, recording the committing DDL that ran so that a rollback can report what it
 * cannot undo.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Oracle.ManagedDataAccess.Client;
using System.Data;
using System.Data.Common;
using System.Text;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Exceptions;
using EldeTia.Foundation.Database.Interfaces;

namespace EldeTia.Oracle;

public class OracleDatabaseSession : OracleBaseDatabaseSession, IDatabaseSession
{
    /// <summary>
    /// Supplies the connection string, wallet location and TNS admin folder for every connection
    /// this session creates.
    /// </summary>
    private readonly OracleConnectionStringBuilder _connectionStringBuilder;

    public OracleDatabaseSession(OracleConnectionStringBuilder connectionStringBuilder, string connectionName, string applicationName = null) : base(connectionName, applicationName)
    {
        _connectionStringBuilder = connectionStringBuilder;
    }

    public void ExecuteNonQuery(string sql)
    {
        ExecuteNonQuery(sql, null);
    }

    /// <summary>
    /// A null msgHandler means no handler is attached; otherwise it receives the connection's info
    /// messages only while this statement runs.
    /// </summary>
    public void ExecuteNonQuery(string sql, OracleInfoMessageEventHandler msgHandler)
    {
        using var connection = GetOracleConnection();
        OracleInfoMessageEventHandler handler = null;

        if (msgHandler != null)
        {
            handler = msgHandler;
        }

        try
        {
            connection.Open();
            // Called only after Open, so the summary is built from an opened connection.
            InitializeConnectionSummary(connection);

            if (handler != null)
            {
                connection.InfoMessage += handler;
            }

            using var command = new OracleCommand(sql, connection);
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            OracleReads.ClearPoolIfLost(ex, connection);
            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
        finally
        {
            // Detaching in finally clears the handler on success and failure alike, and this runs
            // before the using declaration disposes the connection at the end of the method.
            if (handler != null)
            {
                connection.InfoMessage -= handler;
            }
        }
    }

    public DataSet ExecuteQuery(string query)
    {
        return ExecuteQuery(query, null);
    }

    public DataSet ExecuteQuery(string query, int commandTimeoutSeconds)
    {
        return ExecuteQuery(query, null, commandTimeoutSeconds);
    }

    public DataSet ExecuteQuery(string query, OracleInfoMessageEventHandler msgHandler)
    {
        // -1 means no timeout was asked for, so the command keeps the driver's default and the
        // fill goes through OracleReads.Read.
        return ExecuteQuery(query, msgHandler, -1);
    }

    private DataSet ExecuteQuery(string query, OracleInfoMessageEventHandler msgHandler, int commandTimeoutSeconds)
    {
        // Only one trailing semicolon is removed after trimming: "select 1 from dual;  " becomes
        // "select 1 from dual", and "x;;" becomes "x;".
        var sql = query.Trim();
        if (sql.EndsWith(';'))
        {
            sql = sql[..^1];
        }

        using var connection = GetOracleConnection();
        OracleInfoMessageEventHandler handler = null;

        if (msgHandler != null)
        {
            handler = msgHandler;
        }

        try
        {

            connection.Open();
            InitializeConnectionSummary(connection);

            if (handler != null)
            {
                connection.InfoMessage += handler;
            }

            using var command = OracleReads.Command(sql, connection);

            // Zero passes this check and is applied; in ADO.NET a CommandTimeout of 0 means no
            // time limit.
            if (commandTimeoutSeconds >= 0)
            {
                command.CommandTimeout = commandTimeoutSeconds;
            }

            using var dataAdapter = new OracleDataAdapter(command);
            var ds = new DataSet();

            // The same test picks the fill path: with an explicit timeout the adapter fills
            // directly, and otherwise the fill is handed to OracleReads.Read together with the
            // command.
            if (commandTimeoutSeconds >= 0)
            {
                dataAdapter.Fill(ds);
            }
            else
            {
                OracleReads.Read(command, () => dataAdapter.Fill(ds));
            }

            return ds;
        }
        catch (Exception ex)
        {
            OracleReads.ClearPoolIfLost(ex, connection);
            throw;
        }
        finally
        {
            if (handler != null)
            {
                connection.InfoMessage -= handler;
            }
        }
    }

    public DbConnection GetConnection()
    {
        // No using here, so the caller owns the returned connection and must dispose it.
        return GetOracleConnection();
    }

    private OracleConnection GetOracleConnection()
    {
        // The schema name is the base class's _schemaName and goes to every connection this
        // session creates.
        return OracleConnectionFactory.Create(_connectionStringBuilder.ConnectionString, _connectionStringBuilder.WalletLocation, _connectionStringBuilder.TnsAdmin, _schemaName);
    }

    /// <summary>
    /// Opens a connection, runs TEST_SQL and reads every row, so failures that only surface while
    /// rows are fetched are caught too.
    /// </summary>
    public void TestConnection()
    {
        try
        {
            using var connection = GetOracleConnection();

            try
            {
                connection.Open();
                InitializeConnectionSummary(connection);

                using var command = OracleReads.Command(TEST_SQL, connection);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // just reading through the result
                }
            }
            catch (Exception)
            {
                // a pooled session that failed is not to be handed out again
                if (connection is not null)
                {
                    OracleConnection.ClearPool(connection);
                }

                throw;
            }
        }
        catch (OracleException ex)
        {
            // The inner exception's message is preferred when there is one, but the whole
            // exception is kept as the cause.
            throw new DatabaseConnectionException(ex.InnerException != null ? ex.InnerException.Message : ex.Message, ex);
        }
        catch (Exception ex)
        {
            throw new DatabaseConnectionException(ex.InnerException != null ? ex.InnerException.Message : ex.Message, ex);
        }
    }

    /// <summary>
    /// Works like TestConnection but asynchronously. The pool is cleared on any failure,
    /// cancellation included, before the exception moves outward.
    /// </summary>
    public async Task TestConnectionAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var connection = GetOracleConnection();

            try
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                InitializeConnectionSummary(connection);

                using var command = OracleReads.Command(TEST_SQL, connection);
                using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // just reading through the result
                }
            }
            catch (Exception)
            {
                // a pooled session that failed is not to be handed out again
                if (connection is not null)
                {
                    OracleConnection.ClearPool(connection);
                }

                throw;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as it is rather than wrapped, so callers can tell a cancel
            // from a connection failure; this catch must stay ahead of the general one.
            throw;
        }
        catch (OracleException ex)
        {
            throw new DatabaseConnectionException(ex.InnerException != null ? ex.InnerException.Message : ex.Message, ex);
        }
        catch (Exception ex)
        {
            throw new DatabaseConnectionException(ex.InnerException != null ? ex.InnerException.Message : ex.Message, ex);
        }
    }

    /// <summary>
    /// Drains the pool for this database, so that the next attempt to connect
    /// has to connect afresh.
    /// </summary>
    public void Close()
    {
        // The connection only identifies which pool to clear; nothing here opens it.
        using var connection = GetOracleConnection();
        OracleConnection.ClearPool(connection);
    }

    private static void LogOracleExceptionDetails(ILogger logger, Exception e, string scriptContext)
    {
        // The OracleException is looked for on the exception itself, then one level in, then at
        // the root of the chain.
        var oracleEx = e as OracleException
            ?? e.InnerException as OracleException
            ?? e.GetBaseException() as OracleException;

        // A context such as "001.sql" becomes " on script '001.sql'"; with no context the log
        // lines read "Deployment Failed - ..." directly.
        var ctx = !string.IsNullOrEmpty(scriptContext) ? $" on script '{scriptContext}'" : "";

        if (oracleEx != null)
        {
            foreach (OracleError error in oracleEx.Errors)
            {
                logger.LogError("Deployment Failed{Script} - ORA-{Number}: {Message}", ctx, error.Number, error.Message.TrimEnd());
            }
        }
        else
        {
            logger.LogError("Deployment Failed{Script}: {Message}", ctx, e.GetBaseException().Message);
        }

        // Full stack trace at Debug level - only visible when verbose logging enabled
        logger.LogDebug(e, "Full deployment exception{Script}", ctx);
    }

    /// <summary>
    /// Deploys the scripts in order on one connection and transaction. A null logger becomes
    /// NullLogger, and a statementTimeout of zero or less leaves the driver default.
    /// ExecutionType.Default returns at the first error. The callback runs after each script that
    /// was started, whatever its outcome.
    /// </summary>
    public DeploymentSummary ExecuteScripts(List<IScriptItem> scripts, CommitMode commitMode, ExecutionType type, CancellationToken cancellationToken, Action? callback, ILogger? logger, int statementTimeout)
    {
        logger ??= NullLogger.Instance;
        using var connection = GetOracleConnection();
        OracleTransaction? transaction = null;
        OracleDeploymentLogging? logging = null;
        OracleInfoMessageEventHandler? infoHandler = null;
        string? currentContext = null;

        // Holds "context: statement" for each committing DDL statement that has actually run, in
        // run order.
        var ranDdl = new List<string>();

        // Called just before each rollback, so the log names the DDL that the rollback will leave
        // in place; with nothing recorded it logs nothing.
        void ReportCommittedDdl()
        {
            if (ranDdl.Count == 0)
            {
                return;
            }

            logger.LogError("The rollback cannot undo {Count} DDL statement(s) that had already run, which Oracle committed as they ran, nor anything that ran before the last of them. They stay in the database; use the reversal scripts to undo them:", ranDdl.Count);
            foreach (var statement in ranDdl)
            {
                logger.LogError("  {Statement}", statement);
            }
        }

        try
        {
            try
            {
                // A failed open is logged with each ORA error and rethrown as
                // DatabaseConnectionException. The outer finally still runs, with no handler
                // attached and no transaction begun.
                connection.Open();
            }
            catch (OracleException ex)
            {
                logger.LogError("Failed to connect to Oracle database: {Message}", ex.Message.TrimEnd());
                foreach (OracleError err in ex.Errors)
                {
                    logger.LogError("  ORA-{Number}: {Message}", err.Number, err.Message.TrimEnd());
                }

                logger.LogDebug(ex, "Full Oracle connection exception");
                throw new DatabaseConnectionException($"Failed to connect to Oracle database: {ex.Message.TrimEnd()}", ex);
            }
            InitializeConnectionSummary(connection);
            logger.LogInformation("Database: {ConnectionSummary}", ConnectionSummary);

            if (!string.IsNullOrWhiteSpace(_schemaName))
            {
                logger.LogInformation("Schema: {SchemaName}", _schemaName);
            }

            // Created only after the connect succeeds, so the summary it carries already holds the
            // connection summary.
            logging = new OracleDeploymentLogging(logger)
            {
                DeploymentSummary = new(ConnectionSummary)
            };
            infoHandler = logging.ConnectionContext_InfoMessage;
            // Detached in the outer finally, on every exit path.
            connection.InfoMessage += infoHandler;

            // The statements this deployment will commit as it runs, counted once up
            // front - both to refuse a What If, which cannot rehearse them, and to
            // warn on a real deployment that a rollback will not reach back past them
            var committingDdl = scripts
                .SelectMany(script => GetScriptParts(ScriptText(script))
                    .Select(OracleDdl.CommittingDdl)
                    .OfType<string>()
                    .Select(statement => $"{script.Context}: {statement}"))
                .ToList();

            if (committingDdl.Count > 0)
            {
                // Returns before any transaction begins, so nothing has run. With 13 such
                // statements the log shows 10 of them and then "...and 3 more".
                if (CommitMode.WhatIf.Equals(commitMode))
                {
                    logger.LogError("What If refused: {Count} statement(s) in this deployment are DDL, which Oracle commits as it runs, so a What If would change the database for real. Nothing was run.", committingDdl.Count);
                    foreach (var statement in committingDdl.Take(10))
                    {
                        logger.LogError("  {Statement}", statement);
                    }

                    if (committingDdl.Count > 10)
                    {
                        logger.LogError("  ...and {More} more", committingDdl.Count - 10);
                    }

                    logging.DeploymentSummary.HasErrors = true;
                    return logging.DeploymentSummary;
                }

                logger.LogWarning("{Count} statement(s) in this deployment are DDL, which Oracle commits as it runs. If the deployment fails or is cancelled, each that ran, and everything before it, stays in the database; only what came after the last of them is rolled back.", committingDdl.Count);
                foreach (var statement in committingDdl.Take(10))
                {
                    logger.LogWarning("  {Statement}", statement);
                }

                if (committingDdl.Count > 10)
                {
                    logger.LogWarning("  ...and {More} more", committingDdl.Count - 10);
                }
            }

            logger.LogInformation("Starting transaction...");
            // Every script shares this single transaction; any exit that leaves it non-null is
            // rolled back in the outer finally.
            transaction = connection.BeginTransaction();

            try
            {
                // Enables the session's DBMS_OUTPUT buffer, which is where PUT_LINE output from
                // the scripts is written.
                using (var enable = new OracleCommand("begin dbms_output.enable; end;", connection))
                {
                    if (statementTimeout > 0)
                    {
                        enable.CommandTimeout = statementTimeout;
                    }

                    enable.ExecuteNonQuery();
                }

                foreach (var script in scripts)
                {
                    try
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            logger.LogWarning("Canceling...");
                            logging.DeploymentSummary.WasCancelled = true;
                            // Returning here leaves the transaction open, so the outer finally
                            // reports any DDL that ran and rolls back the rest.
                            return logging.DeploymentSummary;
                        }

                        currentContext = script.Context;
                        // Routes the logging object's Log event to this script's OnError handler
                        // for this script only; the finally below detaches it.
                        logging.Log += script.OnError;

                        if (!string.IsNullOrWhiteSpace(script.TargetDatabaseExpression))
                        {
                            logger.LogWarning("Script '{Context}' specifies a database override, which is not supported on Oracle and will be ignored", script.Context);
                        }

                        var scriptText = script.Script;

                        // A named file that is missing counts as an error. Under Default the run
                        // stops here; under any other type the script goes on with its inline
                        // text, which may be empty.
                        if (!string.IsNullOrWhiteSpace(script.FilePath) && !File.Exists(script.FilePath))
                        {
                            logger.LogError("File '{FilePath}' not found", script.FilePath);
                            logging.DeploymentSummary.HasErrors = true;

                            if (ExecutionType.Default.Equals(type))
                            {
                                return logging.DeploymentSummary;
                            }
                        }

                        // Read from file if inline script is empty
                        if (string.IsNullOrEmpty(scriptText) && File.Exists(script.FilePath))
                        {
                            using (var sr = new StreamReader(script.FilePath, Encoding.UTF8))
                            {
                                scriptText = sr.ReadToEnd();
                            }
                        }

                        if (!string.IsNullOrEmpty(script.Context))
                        {
                            logger.LogInformation("Executing Script: {Context}", script.Context);
                        }

                        foreach (var part in GetScriptParts(scriptText))
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                logger.LogWarning("Canceling...");
                                logging.DeploymentSummary.WasCancelled = true;
                                return logging.DeploymentSummary;
                            }

                            var strippedPart = part;

                            // Trim trailing semicolons from private temporary table statements
                            if (strippedPart.StartsWith("CREATE PRIVATE TEMPORARY TABLE"))
                            {
                                // Removes any run of trailing semicolons, spaces, newlines and
                                // tabs, so "CREATE PRIVATE TEMPORARY TABLE ...;\n" loses its final
                                // ";\n".
                                strippedPart = strippedPart.TrimEnd(';', ' ', '\n', '\t');
                            }

                            using var command = new OracleCommand(strippedPart, connection);
                            if (statementTimeout > 0)
                            {
                                command.CommandTimeout = statementTimeout;
                            }

                            // Without this a Cancel waits out the whole script rather
                            // than ending it where it is
                            using var onCancel = cancellationToken.Register(command.Cancel);
                            // The registration is disposed after each statement, so a Cancel
                            // reaches only the command that is running at that moment.
                            command.ExecuteNonQuery();

                            // Recorded only once it has run - what Oracle has committed
                            // is what a rollback cannot put back
                            var committed = OracleDdl.CommittingDdl(strippedPart);
                            if (committed is not null)
                            {
                                ranDdl.Add($"{script.Context}: {committed}");
                            }
                        }

                        // Called once per script after all its parts have run.
                        logging.Flush(connection);

                        if (!string.IsNullOrEmpty(script.Context))
                        {
                            logger.LogInformation("Completed Script: {Context}", script.Context);
                        }
                    }
                    finally
                    {
                        // Runs after every script that was started, including one that failed or
                        // returned on cancel. Callback exceptions are logged and swallowed so they
                        // cannot change the deployment's outcome.
                        logging.Log -= script.OnError;

                        try
                        {
                            callback?.Invoke();
                        }
                        catch (Exception cbEx)
                        {
                            logger.LogWarning(cbEx, "Deployment callback failed");
                        }
                    }
                }
            }
            catch (Exception e) when (cancellationToken.IsCancellationRequested && OracleCancellation.IsCancellation(e))
            {
                logger.LogWarning("Cancelled while a statement was running: {Message}", e.Message.TrimEnd());
                logging.DeploymentSummary.WasCancelled = true;
                return logging.DeploymentSummary;
            }
            catch (Exception e)
            {
                // The exception ends the foreach, so the remaining scripts do not run under any
                // ExecutionType. Reading the output is best effort and a failure there is only
                // logged at Debug. currentContext names the script that was running.
                logging.DeploymentSummary.HasErrors = true;

                try
                {
                    logging.Flush(connection);
                }
                catch (Exception flushEx)
                {
                    logger.LogDebug(flushEx, "The script's output could not be read after the error");
                }

                LogOracleExceptionDetails(logger, e, currentContext);

                if (ExecutionType.Default.Equals(type))
                {
                    // Under Default the transaction stays set and the outer finally rolls it back;
                    // under any other type control falls through to the rollback branch below.
                    return logging.DeploymentSummary;
                }
            }

            // Commits only when nothing failed and the mode is Commit. A clean run in any other
            // mode, such as What If, is rolled back with a warning, and a failed run is rolled
            // back with an error. Setting transaction to null keeps the outer finally from rolling
            // back a second time.
            if (!logging.DeploymentSummary.HasErrors && CommitMode.Commit.Equals(commitMode))
            {
                logger.LogInformation("Committing transaction...");
                transaction?.Commit();
                transaction = null;
            }
            else if (!logging.DeploymentSummary.HasErrors)
            {
                logger.LogWarning("Rolling back transaction...");
                ReportCommittedDdl();
                transaction?.Rollback();
                transaction = null;
            }
            else
            {
                logger.LogError("Rolling back transaction...");
                ReportCommittedDdl();
                transaction?.Rollback();
                transaction = null;
            }
        }
        finally
        {
            // Removing a handler that was never attached, as after a failed connect, does nothing.
            connection.InfoMessage -= infoHandler;

            // A non-null transaction here means an early return or an exception skipped the
            // commit-or-rollback step.
            if (transaction != null)
            {
                ReportCommittedDdl();

                try
                {
                    logger.LogError("Rolling back transaction...");
                    transaction.Rollback();
                }
                catch (Exception rollbackEx)
                {
                    // A rollback failure is logged rather than thrown, so it does not replace the
                    // exception that is already propagating.
                    logger.LogError(rollbackEx, "Failed to roll back transaction - database may be in an inconsistent state");
                }
            }
        }

        // Reached only after the commit-or-rollback step; a failed connect throws first, so
        // logging is set by this point.
        return logging.DeploymentSummary;
    }

    /// <summary>
    /// The script as one string, whether held inline or in a file - the same
    /// reading the deployment loop makes, lifted out so the statement count and
    /// the rehearsal refusal can be worked out up front, before anything runs.
    /// </summary>
    private static string ScriptText(IScriptItem script)
    {
        // Inline text wins whenever it is non-empty; a missing or blank file path yields an empty
        // string.
        if (!string.IsNullOrEmpty(script.Script))
        {
            return script.Script;
        }

        if (string.IsNullOrWhiteSpace(script.FilePath) || !File.Exists(script.FilePath))
        {
            return string.Empty;
        }

        using var sr = new StreamReader(script.FilePath, Encoding.UTF8);
        return sr.ReadToEnd();
    }

    /// <summary>
    /// Fills in ConnectionSummary only while it is blank, so the first connection opened sets it
    /// for the whole session. A non-blank DataSource is used on its own; otherwise the summary is
    /// built from the host, database and instance names.
    /// </summary>
    private void InitializeConnectionSummary(OracleConnection connection)
    {
        if (string.IsNullOrWhiteSpace(ConnectionSummary))
        {
            if (string.IsNullOrWhiteSpace(connection.DataSource))
            {
                ConnectionSummary = $"Host : {connection.HostName} : Database {connection.DatabaseName} : Instance: {connection.InstanceName}";
            }
            else
            {
                ConnectionSummary = $"DataSource : {connection.DataSource}";
            }
        }
    }
}
