/*
 * Opens SQL Server connections for one target database and runs ad hoc commands, queries,
 * connection tests and transactional script deployments over them. Each public operation gets a
 * fresh SqlConnection from GetMicrosoftConnection, which either asks an injected connection
 * provider or builds a connection string from the session's fields. The caller decides when each
 * connection is disposed. Every operation that opens a connection first calls
 * InitializeConnectionSummary, so ConnectionSummary is filled from the server the first time it is
 * still empty. ExecuteScripts wraps the connection in SMO, runs every script inside one
 * transaction and reports the result through a DeploymentSummary.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using EldeTia.Common;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Database.Provider;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Exceptions;
using EldeTia.Foundation.Database.Interfaces;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace EldeTia.SqlServer;

/// <summary>
/// Holds connection settings rather than an open connection, so settings changed through the
/// property setters take effect on the next operation that builds a connection.
/// </summary>
public class MicrosoftDatabaseSession : IDatabaseSession
{
    /// <summary>
    /// Any statement that returns a row is enough here; the test only needs a round trip to the
    /// server after opening.
    /// </summary>
    private const string TEST_SQL = "SELECT @@SERVERNAME;";

    private Authentication _authentication;
    private bool _trustServerCertificate;

    private readonly string _applicationName;
    private readonly IConnectionProvider? _connectionProvider;
    /// <summary>
    /// Stays empty when the session is built from a connection provider, because that constructor
    /// never assigns it.
    /// </summary>
    private readonly string _dataSourceName = string.Empty;
    private string _username = string.Empty;
    private string _password = string.Empty;
    /// <summary>
    /// Only this default and the SchemaName property touch this field; none of the connection or
    /// script methods here read it.
    /// </summary>
    private string _schemaName = "dbo";
    private string _databaseName = string.Empty;
    public DatabaseVendor DatabaseVendor => DatabaseVendor.SqlServer;

    /// <summary>
    /// Written only while it is empty, by the first constructor or by InitializeConnectionSummary,
    /// so the first value set is the one kept.
    /// </summary>
    public string ConnectionSummary { get; private set; } = string.Empty;

    /// <summary>
    /// Stays empty for provider-based sessions, because only the other two constructors assign it.
    /// </summary>
    public string ConnectionName { get; } = string.Empty;

    public string DataSourceName => _dataSourceName;
    public Authentication Authentication { get => _authentication; set => _authentication = value; }
    public bool TrustServerCertificate { get => _trustServerCertificate; set => _trustServerCertificate = value; }
    public string Username { get => _username; set => _username = value; }
    public string Password { get => _password; set => _password = value; }
    public string SchemaName { get => _schemaName; set => _schemaName = value; }
    public string DatabaseName { get => _databaseName; set => _databaseName = value; }
    public string ApplicationName => _applicationName;

    public MicrosoftDatabaseSession(
        string? connectionName,
        string dataSource,
        string databaseName,
        Authentication authentication,
        bool trustServerCertificate,
        string? username = null,
        string? password = null,
        string? applicationName = null)
    {
        _dataSourceName = dataSource;
        _databaseName = databaseName;
        _authentication = authentication;
        _username = username ?? string.Empty;
        _password = password ?? string.Empty;
        // Null when no application name is passed; CreateConnectionString checks for null before
        // copying it into the builder.
        _applicationName = applicationName!;
        _trustServerCertificate = trustServerCertificate;
        // Setting the summary here means InitializeConnectionSummary never replaces it with the
        // server's own DataSource and Database values.
        ConnectionSummary = $"{_dataSourceName}\\{_databaseName}";
        // For example, data source "srv01" and database "Sales" with no connection name give the
        // name "srv01\Sales".
        ConnectionName = connectionName ?? $"{_dataSourceName}\\{_databaseName}";
    }

    /// <summary>
    /// All settings come from the provider, so CreateConnectionString is never used and the string
    /// fields keep their defaults.
    /// </summary>
    public MicrosoftDatabaseSession(IConnectionProvider connectionProvider)
    {
        _applicationName = null!;
        _connectionProvider = connectionProvider;
    }

    /// <summary>
    /// TrustServerCertificate is not copied from the connection string here and keeps its default
    /// of false; ConnectionSummary is left empty until a connection is first opened.
    /// </summary>
    public MicrosoftDatabaseSession(MicrosoftConnectionString connectionString, string? applicationName = null)
    {
        _dataSourceName = connectionString.DataSourceName;
        _databaseName = connectionString.DatabaseName;
        _authentication = connectionString.Authentication;
        _username = connectionString.Username;
        _password = connectionString.Password;
        _applicationName = applicationName!;
        ConnectionName = connectionString.ConnectionName;
    }

    /// <summary>
    /// Turns the session fields into a SqlClient connection string, choosing credentials from the
    /// authentication mode.
    /// </summary>
    private string CreateConnectionString()
    {
        var builder = new SqlConnectionStringBuilder();

        // Leaving the builder's ApplicationName unset keeps the SqlClient default rather than
        // writing a null into it.
        if (ApplicationName != null) builder.ApplicationName = ApplicationName;
        builder.TrustServerCertificate = _trustServerCertificate;

        // Windows or Kerberos login: no user name or password is sent.
        if (_authentication.IsSqlIntegratedSecurity())
        {
            builder.IntegratedSecurity = true;
            // On non-Windows hosts the server SPN is looked up from the data source; when the
            // lookup returns nothing, SqlClient works out the SPN itself.
            if (!OperatingSystem.IsWindows())
            {
                var spn = SqlServerSpnResolver.TryResolveServerSpn(_dataSourceName);
                if (!string.IsNullOrEmpty(spn))
                {
                    builder.ServerSPN = spn;
                }
            }
        }
        else if (_authentication == Authentication.EntraMfa)
        {
            // With service principal authentication SqlClient reads UserID as the application
            // client ID and Password as its secret. Encryption is forced for this mode.
            builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal;
            builder.Encrypt = SqlConnectionEncryptOption.Mandatory;
            builder.UserID = _username;
            builder.Password = _password;
        }
        else if (_authentication == Authentication.EntraWorkload)
        {
            // Managed identity: with no user name the system-assigned identity is used, while a
            // user name selects a user-assigned identity by its client ID.
            builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryManagedIdentity;
            builder.Encrypt = SqlConnectionEncryptOption.Mandatory;

            if (!string.IsNullOrWhiteSpace(_username))
            {
                builder.UserID = _username;
            }
        }
        else
        {
            // Every other mode is treated as a SQL Server login with user name and password.
            builder.IntegratedSecurity = false;
            builder.UserID = _username;
            builder.Password = _password;
        }

        builder.DataSource = _dataSourceName;
        // With a blank database name no catalog is set, so the login's default database is used.
        if (!string.IsNullOrWhiteSpace(_databaseName)) builder.InitialCatalog = _databaseName;

        return builder.ConnectionString;
    }

    public void ExecuteNonQuery(string sql) => ExecuteNonQuery(sql, null);

    /// <summary>
    /// Opens a new connection, runs the SQL with no result set, and disposes the connection when
    /// the method returns.
    /// </summary>
    public void ExecuteNonQuery(string sql, SqlInfoMessageEventHandler? msgHandler)
    {
        using var connection = GetMicrosoftConnection();
        connection.Open();
        InitializeConnectionSummary(connection);
        SqlInfoMessageEventHandler? handler = null;
        if (msgHandler != null) handler = msgHandler;

        try
        {
            if (handler != null)
            {
                // Attached only for the time of this command, so messages printed by the statement
                // reach the caller's handler.
                connection.InfoMessage += handler;
            }

            using var cmd = new SqlCommand(sql, connection);
            cmd.ExecuteNonQuery();
        }
        finally
        {
            // Detached in finally so the handler is removed even when the command throws.
            if (handler != null)
            {
                connection.InfoMessage -= handler;
            }
        }
    }

    public DataSet ExecuteQuery(string query) => ExecuteQuery(query, null, -1);

    public DataSet ExecuteQuery(string query, int commandTimeoutSeconds) =>
        ExecuteQuery(query, null, commandTimeoutSeconds);

    public DataSet ExecuteQuery(string query, SqlInfoMessageEventHandler? msgHandler) =>
        ExecuteQuery(query, msgHandler, -1);

    /// <summary>
    /// Shared body of the ExecuteQuery overloads; a timeout of -1 means "keep SqlCommand's
    /// default". Every result set the query returns becomes a table in the DataSet.
    /// </summary>
    private DataSet ExecuteQuery(
        string query,
        SqlInfoMessageEventHandler? msgHandler,
        int commandTimeoutSeconds)
    {
        using var connection = GetMicrosoftConnection();
        connection.Open();
        InitializeConnectionSummary(connection);
        SqlInfoMessageEventHandler? handler = null;
        if (msgHandler != null) handler = msgHandler;

        try
        {
            var dataSet = new DataSet();

            if (handler != null)
            {
                connection.InfoMessage += handler;
            }

            using var cmd = new SqlCommand(query, connection);
            // Zero is passed through as well, and for SqlCommand zero means no time limit.
            if (commandTimeoutSeconds >= 0) cmd.CommandTimeout = commandTimeoutSeconds;
            using var sda = new SqlDataAdapter(cmd);
            sda.Fill(dataSet);
            return dataSet;
        }
        finally
        {
            if (handler != null)
            {
                connection.InfoMessage -= handler;
            }
        }
    }

    public DbConnection GetConnection() => GetMicrosoftConnection();

    /// <summary>
    /// Each call returns a new, unopened connection that the caller must dispose.
    /// </summary>
    private SqlConnection GetMicrosoftConnection()
    {
        if (_connectionProvider != null)
        {
            var providedConnection = _connectionProvider.GetConnection();
            // The provider's connection must be a SqlConnection because SMO and SqlClient-specific
            // features are used on it; any other DbConnection type fails here with its type name.
            return providedConnection as SqlConnection
                   ?? throw new InvalidOperationException(
                       $"Expected a {nameof(SqlConnection)} from the connection provider, got {providedConnection.GetType().FullName}.");
        }

        return new SqlConnection(CreateConnectionString());
    }

    /// <summary>
    /// Succeeds only if the connection opens and the test query can be read to the end. Any failure
    /// is rethrown as DatabaseConnectionException, using the inner message when there is one, since
    /// that is usually the server's own reason.
    /// </summary>
    public void TestConnection()
    {
        try
        {
            using var conn = GetMicrosoftConnection();
            conn.Open();
            InitializeConnectionSummary(conn);

            using var cmd = new SqlCommand(TEST_SQL, conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Iterate through results (though this query typically returns a single row or nothing)
            }
        }
        catch (Exception ex)
        {
            throw new DatabaseConnectionException(ex.InnerException?.Message ?? ex.Message, ex);
        }
    }

    /// <summary>
    /// Same check as TestConnection, but asynchronous and cancellable.
    /// </summary>
    public async Task TestConnectionAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var conn = GetMicrosoftConnection();
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            InitializeConnectionSummary(conn);

            using var cmd = new SqlCommand(TEST_SQL, conn);
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Iterate through results (though this query typically returns a single row or nothing)
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged so callers can tell it apart from a failed
            // connection.
            throw;
        }
        catch (Exception ex)
        {
            throw new DatabaseConnectionException(ex.InnerException?.Message ?? ex.Message, ex);
        }
    }

    /// <summary>
    /// Runs the scripts in order on one connection inside one transaction. The transaction is
    /// committed only when every script succeeds and the commit mode is CommitOnSuccess; in every
    /// other case it is rolled back. The callback runs after each script, whether that script
    /// succeeded, failed or was cancelled.
    /// </summary>
    public DeploymentSummary ExecuteScripts(
        List<IScriptItem> scripts,
        CommitMode commitMode,
        ExecutionType type,
        CancellationToken cancellationToken,
        Action? callback,
        ILogger logger,
        int statementTimeout = -1)
    {
        using var connection = GetMicrosoftConnection();

        ServerConnection serverConnection;
        try
        {
            // Failures while wrapping the connection are logged with the base message and rethrown
            // as DatabaseConnectionException.
            serverConnection = new ServerConnection(connection);
        }
        catch (Exception ex)
        {
            logger.LogError("Failed to connect to SQL Server: {Message}", ex.GetBaseException().Message);
            logger.LogDebug(ex, "Full SQL Server connection exception");
            throw new DatabaseConnectionException($"Failed to connect to SQL Server: {ex.GetBaseException().Message}",
                ex);
        }

        // -1 keeps SMO's default statement timeout; zero or more overrides it.
        if (statementTimeout > -1) serverConnection.StatementTimeout = statementTimeout;

        var smoServer = new Server(serverConnection);

        // Batch maps to ParseOnly, so SMO parses the scripts without running them. Every other
        // type, ErrorsHalting included, runs them normally.
        var execType = ExecutionTypes.Default;
        if (type == ExecutionType.Default)
            execType = ExecutionTypes.Default;
        else if (type == ExecutionType.Batch) execType = ExecutionTypes.ParseOnly;

        // Stays true while a transaction is begun but not yet committed or rolled back. The outer
        // finally reads it to roll back after an early return or an exception.
        var transactionOpen = false;

        // The summary lives on the logging helper so that server info messages and this method's
        // error flags are collected in one place.
        var callbackLogger = new MicrosoftDeploymentLogging(logger) { DeploymentSummary = new DeploymentSummary(ConnectionSummary) };

        // Subscribed before the transaction starts and removed in the outer finally, so server
        // messages from every script are captured.
        smoServer.ConnectionContext.InfoMessage += callbackLogger.ConnectionContext_InfoMessage;

        try
        {
            // Runs after SMO has opened the connection, so DataSource and Database can be read
            // from the server.
            InitializeConnectionSummary(connection);

            logger.LogInformation("Database: {ConnectionSummary}", ConnectionSummary);

            logger.LogInformation("Starting transaction...");
            try
            {
                // The transaction is begun through SMO's ConnectionContext, so the USE statements
                // and scripts that follow run inside it.
                smoServer.ConnectionContext.BeginTransaction();
            }
            catch (Exception ex) when (ex is not DatabaseConnectionException)
            {
                logger.LogError("Failed to connect to SQL Server database: {Message}", ex.GetBaseException().Message);

                if (ex.InnerException is SqlException sqlInnerEx)
                    foreach (SqlError error in sqlInnerEx.Errors)
                        logger.LogError("  SQL Error {Number}: {Message}", error.Number, error.Message);

                logger.LogDebug(ex, "Full SQL Server connection exception");
                throw new DatabaseConnectionException(
                    $"Failed to connect to SQL Server: {ex.GetBaseException().Message}", ex);
            }

            // Set only after BeginTransaction succeeds, so a failed begin never leads to a
            // rollback attempt.
            transactionOpen = true;

            // Capture the connection's Database property once so we can detect whether
            // a given script needs a context switch. Compare against this; avoid changing
            // context when the script resolves to the same database.
            var connectionDatabase = connection.Database;

            foreach (var script in scripts)
                try
                {
                    // Check for cancellation before executing each script
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Returning here leaves the transaction open, so the outer finally rolls
                        // it back. The per-script finally still invokes the callback.
                        logger.LogWarning("Cancelling...");
                        callbackLogger.DeploymentSummary.WasCancelled = true;
                        return callbackLogger.DeploymentSummary;
                    }

                    // Resolve the target database for this script (if any). Empty expression
                    // means "apply to the connection database"; the resolver passes that through.
                    var targetDatabase = connectionDatabase;
                    // A non-blank expression is resolved against the connection database; a failed
                    // resolution throws and is handled like a failed script.
                    if (!string.IsNullOrWhiteSpace(script.TargetDatabaseExpression))
                    {
                        var resolved = DatabaseNameResolver.Resolve(script.TargetDatabaseExpression, connectionDatabase);
                        if (resolved.IsFailed)
                            throw new ApplicationException(
                                $"Failed to resolve target database expression '{script.TargetDatabaseExpression}' against '{connectionDatabase}': " +
                                string.Join("; ", resolved.Errors.Select(e => e.Message)));
                        targetDatabase = resolved.Value;
                    }

                    // Compares with the connection's current database, which earlier USE
                    // statements may have changed, so a switch happens only when the target
                    // differs from it. The comparison is case-sensitive.
                    if (!string.Equals(targetDatabase, connection.Database, StringComparison.Ordinal))
                    {
                        logger.LogInformation("Switching database context to {Database}", targetDatabase);
                        // Closing brackets are doubled so the name stays inside one bracketed
                        // identifier; for example "a]b" becomes "USE [a]]b];".
                        var useStatement = "USE [" + targetDatabase.Replace("]", "]]") + "];";
                        smoServer.ConnectionContext.ExecuteNonQuery(useStatement);
                    }

                    var sql = script.Script;

                    // Check that the file exists
                    if (!string.IsNullOrWhiteSpace(script.FilePath) && !File.Exists(script.FilePath))
                    {
                        // A missing file counts as an error. Under ErrorsHalting the run stops
                        // here; otherwise execution goes on with the script's own text.
                        logger.LogError("File '{FilePath}' not found", script.FilePath);
                        callbackLogger.DeploymentSummary.HasErrors = true;
                        if (ExecutionType.ErrorsHalting.Equals(type))
                            return callbackLogger.DeploymentSummary;
                    }

                    // Read the file contents        
                    if (string.IsNullOrEmpty(sql) && File.Exists(script.FilePath))
                    {
                        // File contents are read only when the item has no inline script text, so
                        // inline text takes priority over the file.
                        using var reader = new StreamReader(script.FilePath, Encoding.UTF8);
                        sql = reader.ReadToEnd();
                    }

                    logger.LogInformation("Executing Script: {Context}", script.Context);
                    smoServer.ConnectionContext.ExecuteNonQuery(sql, execType);
                    logger.LogInformation("Completed Script: {Context}", script.Context);
                }
                catch (Exception e)
                {
                    callbackLogger.DeploymentSummary.HasErrors = true;

                    LogSqlExceptionDetails(logger, e, script.Context);

                    // Under ErrorsHalting the first failure returns at once and the outer finally
                    // rolls back; any other type records the error and moves on to the next
                    // script.
                    if (!ExecutionType.ErrorsHalting.Equals(type))
                        continue;
                    return callbackLogger.DeploymentSummary;
                }
                finally
                {
                    /* this Callback is super important for job processing!!! */
                    try
                    {
                        // Callback errors are logged as warnings and swallowed, so a faulty
                        // callback can neither fail the script nor stop the loop.
                        callback?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Deployment callback failed");
                    }
                }

            // Reached only after every script has been tried without a halting return or
            // cancellation.
            if (callbackLogger.DeploymentSummary.HasErrors == false)
            {
                if (CommitMode.CommitOnSuccess.Equals(commitMode))
                {
                    logger.LogInformation("Committing transaction...");
                    smoServer.ConnectionContext.CommitTransaction();
                    transactionOpen = false;
                    return callbackLogger.DeploymentSummary;
                }

                // Modes other than CommitOnSuccess roll back even after a clean run, so the
                // scripts' effects are discarded.
                logger.LogWarning("Rolling back transaction...");
                smoServer.ConnectionContext.RollBackTransaction();
                transactionOpen = false;
                return callbackLogger.DeploymentSummary;
            }

            logger.LogError("Rolling back transaction...");
            smoServer.ConnectionContext.RollBackTransaction();
            transactionOpen = false;
            return callbackLogger.DeploymentSummary;
        }
        finally
        {
            // Only a path that left the transaction open gets here with transactionOpen still
            // true. A rollback failure is logged but not thrown, so the original exception or
            // return value is kept.
            if (transactionOpen)
                try
                {
                    logger.LogError("Rolling back transaction...");
                    smoServer.ConnectionContext.RollBackTransaction();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to roll back transaction - database may be in an inconsistent state");
                }

            // Unsubscribing last keeps the handler attached through the final rollback.
            smoServer.ConnectionContext.InfoMessage -= callbackLogger.ConnectionContext_InfoMessage;
        }
    }

    /// <summary>
    ///     Closes the connection pool for this connection. Subsequent queries
    ///     against the same database will open fresh connections rather than reusing
    ///     pooled ones.
    /// </summary>
    public void Close()
    {
        // The connection is created only to identify its pool and is never opened; ClearPool
        // empties the pool that matches its connection string.
        using var connection = GetMicrosoftConnection();
        SqlConnection.ClearPool(connection);
    }

    /// <summary>
    /// Fills the summary as "DataSource\Database" from an open connection, only when nothing has
    /// set it yet.
    /// </summary>
    private void InitializeConnectionSummary(SqlConnection connection)
    {
        if (string.IsNullOrWhiteSpace(ConnectionSummary))
            ConnectionSummary = connection.DataSource + "\\" + connection.Database;
    }

    /// <summary>
    /// Logs a failed script, separating SQL Server's informational messages from real errors.
    /// </summary>
    private static void LogSqlExceptionDetails(ILogger logger, Exception e, string scriptContext)
    {
        // The SqlException may be the exception itself, its direct inner exception, or the deepest
        // one when SMO wraps it more than once.
        var sqlEx = e as SqlException ?? e.InnerException as SqlException ?? e.GetBaseException() as SqlException;
        if (sqlEx == null)
        {
            logger.LogError("Deployment Failed on script '{Script}': {Message}", scriptContext,
                e.GetBaseException().Message);
            return;
        }

        // Log informational messages (Class 0, Number 0)
        foreach (SqlError knownError in sqlEx.Errors)
            if (knownError.Class == 0 && knownError.Number == 0 && !string.IsNullOrWhiteSpace(knownError.Message))
                logger.LogInformation("{Message}", knownError.Message);

        // Collect actual errors (non-informational)
        var errorLines = new List<string>();
        // An entry with class 0 and number 0 is a PRINT-style message and was logged above;
        // anything else counts as an error line.
        foreach (SqlError knownError in sqlEx.Errors)
            if (knownError.Class != 0 || knownError.Number != 0)
                errorLines.Add(knownError.Message.TrimEnd());

        // When the exception holds only informational entries, the base exception's message is
        // used so the failure is still reported.
        if (errorLines.Count > 0)
        {
            logger.LogError("Deployment Failed on script '{Script}' ({ErrorCount} errors):", scriptContext,
                errorLines.Count);
            foreach (var line in errorLines) logger.LogError("{Message}", line);
        }
        else
        {
            logger.LogError("Deployment Failed on script '{Script}': {Message}", scriptContext,
                e.GetBaseException().Message);
        }
    }
}
