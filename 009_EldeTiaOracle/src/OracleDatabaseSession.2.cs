/*
 * Runs SQL against an Oracle database, creating a separate connection for each operation from the
 * connection-string builder, wallet location, TNS admin path and schema name, and disposing it
 * when the operation ends. Statements and queries can attach a caller's info-message handler for
 * the length of one call, and queries are returned as a DataSet. The connection tests run a test
 * statement, clear the connection pool on failure, and wrap errors in DatabaseConnectionException.
 * Script deployment runs every script in one transaction, collects dbms_output through
 * OracleDeploymentLogging into a DeploymentSummary, and then commits or rolls back based on the
 * commit mode and error state. The connection summary is filled once, by the first call that opens
 * a connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Exceptions;
using EldeTia.Foundation.Database.Interfaces;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;

namespace EldeTia.Oracle;

public class OracleDatabaseSession : OracleBaseDatabaseSession, IDatabaseSession
{
    /// <summary>
    /// Every connection reads its connection string, wallet location and TNS admin from this
    /// builder at creation time, so later changes to the builder object affect later connections.
    /// </summary>
    private readonly OracleConnectionStringBuilder _connectionStringBuilder;

    public OracleDatabaseSession(OracleConnectionStringBuilder connectionStringBuilder, string connectionName, string? applicationName = null)
        : base(connectionName, applicationName)
    {
        _connectionStringBuilder = connectionStringBuilder;
    }

    public void ExecuteNonQuery(string sql)
    {
        ExecuteNonQuery(sql, null);
    }

    public void ExecuteNonQuery(string sql, OracleInfoMessageEventHandler? msgHandler)
    {
        // A new connection is created for each call and disposed when the method returns.
        using var conn = GetOracleConnection();
        conn.Open();
        InitializeConnectionSummary(conn);

        OracleInfoMessageEventHandler? localOILHandler = null;
        if (msgHandler != null)
        {
            localOILHandler = msgHandler;
        }

        // The handler is attached only after the connection opens and is removed in finally, so it
        // receives messages for this one statement and is never left attached, even when the
        // statement throws.
        try
        {
            if (localOILHandler != null)
            {
                conn.InfoMessage += localOILHandler;
            }
            using var cmd = new OracleCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }
        finally
        {
            if (localOILHandler != null)
            {
                conn.InfoMessage -= localOILHandler;
            }
        }
    }

    public DataSet ExecuteQuery(string query)
    {
        return ExecuteQuery(query, null, -1);
    }

    public DataSet ExecuteQuery(string query, int commandTimeoutSeconds)
    {
        return ExecuteQuery(query, null, commandTimeoutSeconds);
    }

    public DataSet ExecuteQuery(string query, OracleInfoMessageEventHandler? msgHandler)
    {
        return ExecuteQuery(query, msgHandler, -1);
    }

    private DataSet ExecuteQuery(string query, OracleInfoMessageEventHandler? msgHandler, int commandTimeoutSeconds)
    {
        // After trimming, one trailing semicolon is removed because Oracle rejects it at the end
        // of a plain SQL statement; for example "select 1 from dual; " becomes "select 1 from
        // dual".
        var trimmedQuery = query.Trim();
        if (trimmedQuery.EndsWith(';'))
        {
            trimmedQuery = trimmedQuery[..^1];
        }

        using var conn = GetOracleConnection();
        conn.Open();
        InitializeConnectionSummary(conn);

        OracleInfoMessageEventHandler? localOILHandler = null;
        if (msgHandler != null)
        {
            localOILHandler = msgHandler;
        }

        try
        {
            if (localOILHandler != null)
            {
                conn.InfoMessage += localOILHandler;
            }
            using var cmd = new OracleCommand(trimmedQuery, conn);
            // A negative value, which the overloads without a timeout pass as -1, keeps the
            // command's default timeout; zero or more replaces it.
            if (commandTimeoutSeconds >= 0)
            {
                cmd.CommandTimeout = commandTimeoutSeconds;
            }
            using var da = new OracleDataAdapter(cmd);
            var ds = new DataSet();
            // Fill runs the query and adds a table to the DataSet for each result set; the
            // connection is disposed after the result is returned.
            da.Fill(ds);
            return ds;
        }
        finally
        {
            if (localOILHandler != null)
            {
                conn.InfoMessage -= localOILHandler;
            }
        }
    }

    /// <summary>
    /// Returns a new connection from the same factory call that the session uses internally; the
    /// caller is responsible for disposing it.
    /// </summary>
    public DbConnection GetConnection()
    {
        return GetOracleConnection();
    }

    private OracleConnection GetOracleConnection()
    {
        return OracleConnectionFactory.Create(
            _connectionStringBuilder.ConnectionString,
            _connectionStringBuilder.WalletLocation,
            _connectionStringBuilder.TnsAdmin,
            _schemaName);
    }

    public void TestConnection()
    {
        try
        {
            using var conn = GetOracleConnection();
            // Any failure after the connection object exists clears that connection's pool, so
            // pooled connections with the same settings are discarded before the error is
            // reported.
            try
            {
                conn.Open();
                InitializeConnectionSummary(conn);
                // Every row is read and discarded, because only successful execution matters.
                using var cmd = new OracleCommand(TEST_SQL, conn);
                using var sdr = cmd.ExecuteReader();
                while (sdr.Read())
                {
                }
            }
            catch (Exception)
            {
                if (conn != null)
                {
                    OracleConnection.ClearPool(conn);
                }
                throw;
            }
        }
        catch (OracleException e)
        {
            // The inner exception's message is preferred when there is one, and the original
            // exception is kept as the cause.
            throw new DatabaseConnectionException(e.InnerException != null ? e.InnerException.Message : e.Message, e);
        }
        catch (Exception e)
        {
            throw new DatabaseConnectionException(e.InnerException != null ? e.InnerException.Message : e.Message, e);
        }
    }

    public async Task TestConnectionAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var conn = GetOracleConnection();
            try
            {
                // Follows the same steps as TestConnection, except that opening, executing and
                // reading all observe the cancellation token.
                await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
                InitializeConnectionSummary(conn);
                using var cmd = new OracleCommand(TEST_SQL, conn);
                using var sdr = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await sdr.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                }
            }
            catch (Exception)
            {
                OracleConnection.ClearPool(conn);
                throw;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without wrapping so callers can tell it apart from a
            // connection failure; the inner catch has already cleared the pool.
            throw;
        }
        catch (OracleException e)
        {
            throw new DatabaseConnectionException(e.InnerException != null ? e.InnerException.Message : e.Message, e);
        }
        catch (Exception e)
        {
            throw new DatabaseConnectionException(e.InnerException != null ? e.InnerException.Message : e.Message, e);
        }
    }

    public void Close()
    {
        // The connection object only identifies its pool; it is never opened, and ClearPool drops
        // the pooled connections that share its settings.
        using var conn = GetOracleConnection();
        OracleConnection.ClearPool(conn);
    }

    private static void LogOracleExceptionDetails(ILogger logger, Exception e, string? scriptContext)
    {
        // Looks for the OracleException on the exception itself, then on its direct inner
        // exception, then on the innermost base exception, so wrapped driver errors still log
        // their ORA numbers.
        var oracleException = e as OracleException
                           ?? e.InnerException as OracleException
                           ?? e.GetBaseException() as OracleException;
        var scriptDesc = !string.IsNullOrEmpty(scriptContext) ? $" on script '{scriptContext}'" : "";
        if (oracleException != null)
        {
            foreach (OracleError error in oracleException.Errors)
            {
                logger.LogError("Deployment Failed{Script} - ORA-{Number}: {Message}",
                    scriptDesc, error.Number, error.Message.TrimEnd());
            }
        }
        else
        {
            logger.LogError("Deployment Failed{Script}: {Message}",
                scriptDesc, e.GetBaseException().Message);
        }
        // The full exception with its stack is logged only at debug level; the error lines above
        // carry the short messages.
        logger.LogDebug(e, "Full deployment exception{Script}", scriptDesc);
    }

    /// <summary>
    /// Runs the scripts in order inside one transaction and returns the summary. Cancellation, a
    /// missing file in Test mode or any script failure ends the run, and the run commits only when
    /// it has no errors and the mode is CommitMode.Commit. Connection failures are thrown as
    /// DatabaseConnectionException, while script failures are logged and reported through
    /// HasErrors.
    /// </summary>
    public DeploymentSummary ExecuteScripts(List<IScriptItem> scripts, CommitMode commitMode, ExecutionType type, CancellationToken cancellationToken, Action? callback, ILogger logger, int statementTimeout)
    {
        OracleInfoMessageEventHandler? eventHandler = null;
        using var conn = GetOracleConnection();
        OracleTransaction? t = null;
        OracleDeploymentLogging? inputCtx = null;
        try
        {
            try
            {
                // Only an OracleException from opening is logged here and wrapped; it is logged
                // with each ORA error it contains.
                conn.Open();
            }
            catch (OracleException e)
            {
                logger.LogError("Failed to connect to Oracle database: {Message}", e.Message.TrimEnd());
                foreach (OracleError error in e.Errors)
                    logger.LogError("  ORA-{Number}: {Message}", error.Number, error.Message.TrimEnd());
                logger.LogDebug(e, "Full Oracle connection exception");
                throw new DatabaseConnectionException($"Failed to connect to Oracle database: {e.Message.TrimEnd()}", e);
            }
            InitializeConnectionSummary(conn);

            logger.LogInformation("Database: {ConnectionSummary}", ConnectionSummary);
            if (!string.IsNullOrWhiteSpace(_schemaName))
                logger.LogInformation("Schema: {SchemaName}", _schemaName);

            // Created only after the connection opens, so the returned summary always carries the
            // connection summary.
            inputCtx = new OracleDeploymentLogging(logger)
            {
                DeploymentSummary = new DeploymentSummary(ConnectionSummary),
            };

            // register for the dbms_output flush including messages in the connection
            eventHandler = new OracleInfoMessageEventHandler(inputCtx.ConnectionContext_InfoMessage);
            conn.InfoMessage += eventHandler;

            logger.LogInformation("Starting transaction...");
            // From this point t stays non-null until a commit or rollback succeeds, and the outer
            // finally rolls back whenever t is still set; this covers the early returns for
            // cancellation and for Test mode.
            t = conn.BeginTransaction();

            string? executingContext = null;
            try
            {
                // Enabling dbms_output on this session makes the output of later statements
                // available to Flush; the statement timeout applies only when it is positive.
                using (var enableCmd = new OracleCommand("begin dbms_output.enable; end;", conn))
                {
                    if (statementTimeout > 0)
                    {
                        enableCmd.CommandTimeout = statementTimeout;
                    }
                    enableCmd.ExecuteNonQuery();
                }

                foreach (var item in scripts)
                {
                    try
                    {
                        // Cancellation is checked before each script and before each statement
                        // part; returning here leaves the still-open transaction to be rolled back
                        // by the outer finally.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            logger.LogWarning("Canceling...");
                            inputCtx.DeploymentSummary.WasCancelled = true;
                            return inputCtx.DeploymentSummary;
                        }
                        executingContext = item.Context;

                        // The script's OnError handler receives Log events only while this script
                        // runs, and the finally below always unsubscribes it.
                        inputCtx.Log += item.OnError;
                        if (!string.IsNullOrWhiteSpace(item.TargetDatabaseExpression))
                        {
                            logger.LogWarning(
                                "Script '{Context}' specifies a database override, which is not supported on Oracle and will be ignored",
                                item.Context);
                        }
                        var sql = item.Script;
                        // A named file that does not exist marks the run as failed. Test mode
                        // stops at once, while other modes carry on with any inline script text
                        // and are rolled back later by the HasErrors check.
                        if (!string.IsNullOrWhiteSpace(item.FilePath) && !File.Exists(item.FilePath))
                        {
                            logger.LogError("File '{FilePath}' not found", item.FilePath);
                            inputCtx.DeploymentSummary.HasErrors = true;
                            if (ExecutionType.Test.Equals(type))
                            {
                                return inputCtx.DeploymentSummary;
                            }
                        }

                        // The file is read only when no inline script text is given, so inline
                        // text takes precedence when both are present.
                        if (string.IsNullOrEmpty(sql) && File.Exists(item.FilePath))
                        {
                            using var sr = new StreamReader(item.FilePath, Encoding.UTF8);
                            sql = sr.ReadToEnd();
                        }

                        if (!string.IsNullOrEmpty(item.Context))
                        {
                            logger.LogInformation("Executing Script: {Context}", item.Context);
                        }

                        var parts = GetScriptParts(sql);
                        foreach (var part in parts)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                logger.LogWarning("Canceling...");
                                inputCtx.DeploymentSummary.WasCancelled = true;
                                return inputCtx.DeploymentSummary;
                            }
                            var partSql = part;
                            // A statement that starts with this exact upper-case prefix loses any
                            // trailing semicolons, spaces, newlines and tabs before execution;
                            // other parts run exactly as GetScriptParts returned them.
                            if (partSql.StartsWith("CREATE PRIVATE TEMPORARY TABLE"))
                            {
                                partSql = partSql.TrimEnd(';',' ','\n','\t');
                            }
                            using var cmd = new OracleCommand(partSql, conn);
                            if (statementTimeout > 0)
                            {
                                cmd.CommandTimeout = statementTimeout;
                            }
                            cmd.ExecuteNonQuery();
                        }

                        // Reads this script's dbms_output, updating table counts and logging each
                        // line, before the next script starts.
                        inputCtx.Flush(conn);
                        if (!string.IsNullOrEmpty(item.Context))
                        {
                            logger.LogInformation("Completed Script: {Context}", item.Context);
                        }
                    }
                    finally
                    {
                        inputCtx.Log -= item.OnError;
                        try
                        {
                            // Exceptions from the callback are swallowed so that a progress
                            // notification cannot abort the deployment.
                            callback?.Invoke();
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure skips the remaining scripts. Output is flushed on a best-effort
                // basis so that lines printed before the error are still logged. Test mode returns
                // here and leaves the rollback to the outer finally; other modes fall through to
                // the HasErrors rollback below.
                inputCtx.DeploymentSummary.HasErrors = true;
                try { inputCtx.Flush(conn); } catch (Exception flushEx) { logger.LogDebug(flushEx, "The script's output could not be read after the error"); }
                LogOracleExceptionDetails(logger, e, executingContext);
                if (ExecutionType.Test.Equals(type))
                {
                    return inputCtx.DeploymentSummary;
                }
            }

            if (!inputCtx.DeploymentSummary.HasErrors)
            {
                // With no errors, the commit mode decides the outcome: only Commit commits, and
                // any other mode rolls back so the scripts leave no lasting changes. Setting t to
                // null stops the finally from rolling back a second time.
                if (CommitMode.Commit.Equals(commitMode))
                {
                    logger.LogInformation("Committing transaction...");
                    t?.Commit();
                    t = null;
                }
                else
                {
                    logger.LogWarning("Rolling back transaction...");
                    t?.Rollback();
                    t = null;
                }
            }
            else
            {
                logger.LogError("Rolling back transaction...");
                t?.Rollback();
                t = null;
            }
        }
        finally
        {
            if (eventHandler != null)
                conn.InfoMessage -= eventHandler;
            // t is still set only after an early return or after an exception thrown before a
            // commit or rollback completed; rollback errors are swallowed so they don't replace
            // that exception.
            if (t != null)
            {
                try
                {
                    logger.LogError("Rolling back transaction...");
                    t.Rollback();
                }
                catch (Exception) { }
            }
        }

        // This line is reached only after the connection opened, so inputCtx is always set here.
        return inputCtx.DeploymentSummary;
    }

    private void InitializeConnectionSummary(OracleConnection connection)
    {
        // The summary is set once per session. For example, a blank DataSource yields "Host : h :
        // Database d : Instance: i", and any other value yields "DataSource : x".
        if (string.IsNullOrWhiteSpace(ConnectionSummary))
        {
            ConnectionSummary = string.IsNullOrWhiteSpace(connection.DataSource)
                ? $"Host : {connection.HostName} : Database {connection.DatabaseName} : Instance: {connection.InstanceName}"
                : $"DataSource : {connection.DataSource}";
        }
    }
}
