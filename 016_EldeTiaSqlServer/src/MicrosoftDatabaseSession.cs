/*
 * Runs SQL against SQL Server for one configured session: it gets a SqlConnection, executes ad-hoc
 * commands and queries, checks that the server answers, and deploys an ordered list of scripts
 * inside one transaction. Every public operation gets its connection from GetMicrosoftConnection,
 * which either asks an injected connection provider or builds a connection string from the session
 * fields, and disposes it when that call ends. ConnectionSummary is the shared state: the
 * field-based constructor sets it up front, and otherwise the first opened connection fills it.
 * ExecuteScripts wraps the connection in an SMO ServerConnection, runs the items in turn, and
 * commits or rolls back once at the end.
 */
using System.Data;
using System.Data.Common;
using EldeTia.Common;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Database.Provider;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Exceptions;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Common.Utils;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace EldeTia.SqlServer
{
    /// <summary>
    /// Holds the connection settings for one SQL Server target. Each operation opens its own
    /// connection, so no connection stays open between calls.
    /// </summary>
    public class MicrosoftDatabaseSession : IDatabaseSession
    {
        /// <summary>
        /// A cheap round trip that needs no user tables, so a connectivity test can pass on any
        /// database the login can reach.
        /// </summary>
        private const string TEST_SQL = "SELECT @@SERVERNAME;";
            

        private readonly string    _dataSourceName = string.Empty;
        private          string    _username       = string.Empty;
        private          string    _password       = string.Empty;
        /// <summary>
        /// Starts as dbo until a caller sets SchemaName; no constructor assigns it.
        /// </summary>
        private          string    _schemaName     = "dbo";
        private          string    _databaseName   = string.Empty;

        public DatabaseVendor       DatabaseVendor      => DatabaseVendor.Microsoft;
        public string               DataSourceName      => _dataSourceName;
        public Authentication       Authentication
        {
            get => _authentication;
            set => _authentication = value;
        }

        /// <summary>
        /// Stays blank after the provider and connection-string constructors until
        /// InitializeConnectionSummary copies it from the first opened connection.
        /// </summary>
        public string ConnectionSummary { get; private set; } = string.Empty;
        public string ConnectionName    { get; } = string.Empty;

        private           Authentication _authentication;
        private           bool           _trustServerCertificate;
        private readonly  string         _applicationName;

        /// <summary>
        /// When set, it overrides every connection setting held by this session, because
        /// GetMicrosoftConnection never builds its own connection string in that case.
        /// </summary>
        private readonly IConnectionProvider? _connectionProvider;

        public bool TrustServerCertificate
        {
            get => _trustServerCertificate;
            set => _trustServerCertificate = value;
        }

        public string Username
        {
            get => _username;
            set => _username = value;
        }

        public string Password
        {
            get => _password;
            set => _password = value;
        }

        public string SchemaName
        {
            get => _schemaName;
            set => _schemaName = value;
        }

        public string DatabaseName
        {
            get => _databaseName;
            set => _databaseName = value;
        }

        public string ApplicationName => _applicationName;

        /// <summary>
        /// Stores the settings as given; null username and password become empty strings, so
        /// CreateConnectionString never copies a null into the builder.
        /// </summary>
        public MicrosoftDatabaseSession(
          string         connectionName
        , string         dataSource
        , string         databaseName
        , Authentication authentication
        , bool           trustServerCertificate
        , string?        username        = null
        , string?        password        = null
        , string?        applicationName = null)
        {
            _dataSourceName         = dataSource;
            _databaseName           = databaseName;
            _authentication         = authentication;
            _username               = username ?? string.Empty;
            _password               = password ?? string.Empty;
            _applicationName        = applicationName;
            _trustServerCertificate = trustServerCertificate;

            // With a data source of srv01 and database Sales this becomes srv01\Sales, so
            // InitializeConnectionSummary will not overwrite it later.
            ConnectionSummary = $"{_dataSourceName}\\{_databaseName}";

            // A null connection name falls back to the same data source and database pair as the
            // summary.
            if (connectionName == null)
                ConnectionName = $"{_dataSourceName}\\{_databaseName}";
            else
                ConnectionName = connectionName;
        }

        /// <summary>Uses connections supplied by the given provider.</summary>
        public MicrosoftDatabaseSession(IConnectionProvider connectionProvider)
        {
            // All other settings keep their defaults, so only the provider decides where
            // connections go and how they authenticate.
            _connectionProvider = connectionProvider;
        }

        /// <summary>
        /// TrustServerCertificate keeps its default of false and ConnectionSummary stays blank
        /// until a connection is opened.
        /// </summary>
        public MicrosoftDatabaseSession(MicrosoftConnectionString connectionString, string? applicationName = null)
        {
            _dataSourceName  = connectionString.DataSourceName;
            _databaseName    = connectionString.DatabaseName;
            _authentication  = connectionString.Authentication;
            _username        = connectionString.Username;
            _password        = connectionString.Password;
            _applicationName = applicationName;
            ConnectionName   = connectionString.ConnectionName;
        }

        /// <summary>
        /// Translates the stored Authentication value into SqlConnectionStringBuilder settings:
        /// integrated security, an Azure service principal, an Azure managed identity, or a SQL
        /// login as the final fallback for any other value.
        /// </summary>
        private string CreateConnectionString()
        {
            var builder = new SqlConnectionStringBuilder();

            // The application name is written only when one was supplied, so a null leaves the
            // driver's default in place.
            if (ApplicationName != null)
                builder.ApplicationName = ApplicationName;

            builder.TrustServerCertificate = _trustServerCertificate;

            if (_authentication.IsSqlIntegratedSecurity())
            {
                builder.IntegratedSecurity = true;

                // Off Windows, set the server SPN explicitly when it can be resolved.
                if (!OperatingSystem.IsWindows())
                {
                    // The resolver may return null or empty, and in that case ServerSPN stays
                    // unset for the driver to work out.
                    string spn = SqlServerSpnResolver.TryResolveServerSpn(_dataSourceName);
                    if (!string.IsNullOrEmpty(spn))
                        builder.ServerSPN = spn;
                }
            }
            else if (_authentication == Authentication.AzureServicePrincipal)
            {
                // Both Azure branches force encryption to Mandatory whatever
                // TrustServerCertificate says; that flag only controls whether the server
                // certificate is validated.
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal;
                builder.Encrypt        = SqlConnectionEncryptOption.Mandatory;
                builder.UserID         = _username;
                builder.Password       = _password;
            }
            else if (_authentication == Authentication.AzureManagedIdentity)
            {
                // Managed identity needs no password; UserID is set only when a username is
                // present and is left out when the username is blank or whitespace.
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryManagedIdentity;
                builder.Encrypt        = SqlConnectionEncryptOption.Mandatory;
                if (!string.IsNullOrWhiteSpace(_username))
                    builder.UserID = _username;
            }
            else
            {
                // Any value not matched above is treated as a SQL login using the stored username
                // and password.
                builder.IntegratedSecurity = false;
                builder.UserID             = _username;
                builder.Password           = _password;
            }

            // DataSource is set after the authentication branches, so every branch connects to the
            // same server.
            builder.DataSource = _dataSourceName;

            // Leave InitialCatalog unset when no database name is given
            if (!string.IsNullOrWhiteSpace(_databaseName))
                builder.InitialCatalog = _databaseName;

            return builder.ConnectionString;
        }

        public void ExecuteNonQuery(string sql)
        {
            ExecuteNonQuery(sql, null);
        }

        /// <summary>
        /// Opens a fresh connection, runs the SQL as one command without a result, and disposes the
        /// connection when the method returns.
        /// </summary>
        public void ExecuteNonQuery(string sql, SqlInfoMessageEventHandler? msgHandler)
        {
            using var conn = GetMicrosoftConnection();
            conn.Open();
            // Must come after Open, because the DataSource and Database values read by the summary
            // are taken from the live connection.
            InitializeConnectionSummary(conn);

            SqlInfoMessageEventHandler? handler = null;
            if (msgHandler != null)
                handler = msgHandler;

            // The handler is attached only for this one command and removed in finally, so a
            // failing command cannot leave it subscribed.
            try
            {
                if (handler != null)
                    conn.InfoMessage += handler;

                using var command = new SqlCommand(sql, conn);
                command.ExecuteNonQuery();
            }
            finally
            {
                if (handler != null)
                    conn.InfoMessage -= handler;
            }
        }

        public DataSet ExecuteQuery(string query)
        {
            return ExecuteQuery(query, null);
        }

        /// <summary>
        /// The timeout is forwarded as given; a negative number is treated as not set, the same as
        /// the overload that omits it.
        /// </summary>
        public DataSet ExecuteQuery(string query, int commandTimeoutSeconds)
        {
            return ExecuteQuery(query, null, commandTimeoutSeconds);
        }

        public DataSet ExecuteQuery(string query, SqlInfoMessageEventHandler? msgHandler)
        {
            // Passes -1 to mean no explicit timeout, which picks the MicrosoftReads.Read path in
            // the private overload.
            return ExecuteQuery(query, msgHandler, -1);
        }

        /// <summary>
        /// Fills a DataSet from the query; with several result sets the adapter adds one table per
        /// result.
        /// </summary>
        private DataSet ExecuteQuery(string query, SqlInfoMessageEventHandler? msgHandler, int commandTimeoutSeconds)
        {
            using var conn = GetMicrosoftConnection();
            conn.Open();
            InitializeConnectionSummary(conn);

            SqlInfoMessageEventHandler? handler = null;
            if (msgHandler != null)
                handler = msgHandler;

            try
            {
                var ds = new DataSet();

                if (handler != null)
                    conn.InfoMessage += handler;

                using var cmd = MicrosoftReads.Command(query, conn);
                // Zero is a valid value and, for SqlCommand, means the command waits with no time
                // limit; only negative values keep the command's own timeout.
                if (commandTimeoutSeconds >= 0)
                    cmd.CommandTimeout = commandTimeoutSeconds;

                using var dataAdapter = new SqlDataAdapter(cmd);

                // A caller-supplied timeout fills the DataSet directly, while the default case
                // hands the fill to MicrosoftReads.Read together with the command.
                if (commandTimeoutSeconds >= 0)
                    dataAdapter.Fill(ds);
                else
                    MicrosoftReads.Read(cmd, () => dataAdapter.Fill(ds));

                // Returned from inside try, so the finally still removes the message handler
                // before the connection is disposed.
                return ds;
            }
            finally
            {
                if (handler != null)
                    conn.InfoMessage -= handler;
            }
        }

        /// <summary>Returns a connection from the provider, or a new one built from the session settings.</summary>
        public DbConnection GetConnection() => GetMicrosoftConnection();

        /// <summary>
        /// A provider that returns any other DbConnection type makes the call throw
        /// InvalidOperationException with that type's full name, because the InfoMessage and SMO
        /// code here need a SqlConnection.
        /// </summary>
        private SqlConnection GetMicrosoftConnection()
        {
            if (_connectionProvider != null)
            {
                var conn = _connectionProvider.GetConnection();
                return conn as SqlConnection
                       ?? throw new InvalidOperationException($"Expected a {nameof(SqlConnection)} from the connection provider, got {conn.GetType().FullName}.");
            }

            // A new connection string is built on each call, so changes made through the property
            // setters apply to the next operation.
            return new SqlConnection(CreateConnectionString());
        }

        /// <summary>
        /// Opens a connection and reads the server-name query to the end; any failure is rethrown
        /// as DatabaseConnectionException.
        /// </summary>
        public void TestConnection()
        {
            try
            {
                using var conn = GetMicrosoftConnection();
                conn.Open();
                InitializeConnectionSummary(conn);

                using var command = MicrosoftReads.Command(TEST_SQL, conn);
                using var reader  = command.ExecuteReader();
                while (reader.Read())
                {
                }
            }
            catch (Exception e)
            {
                // Takes the inner exception's message when there is one, as it usually names the
                // real cause, and keeps the full exception as the inner one.
                throw new DatabaseConnectionException($"{(e.InnerException != null ? e.InnerException.Message : e.Message)}", e);
            }
        }

        public async Task TestConnectionAsync(CancellationToken cancellationToken)
        {
            try
            {
                using var conn = GetMicrosoftConnection();
                await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
                InitializeConnectionSummary(conn);

                using var command = MicrosoftReads.Command(TEST_SQL, conn);
                using var reader  = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DatabaseConnectionException($"{(e.InnerException != null ? e.InnerException.Message : e.Message)}", e);
            }
        }

        /// <summary>
        /// Runs each script item in order inside one transaction and returns a summary flagged for
        /// errors or cancellation; statementTimeout values of -1 or below keep the ServerConnection
        /// default.
        /// </summary>
        public DeploymentSummary ExecuteScripts(List<IScriptItem> scripts, CommitMode commitMode, ExecutionType type,
            CancellationToken cancellationToken, Action? callback, ILogger logger, int statementTimeout = -1)
        {
            using var conn = GetMicrosoftConnection();

            ServerConnection serverConnection;
            try
            {
                // Failures while wrapping the connection become DatabaseConnectionException,
                // logged briefly at error level and in full at debug level.
                serverConnection = new ServerConnection(conn);
            }
            catch (Exception e)
            {
                logger.LogError("Failed to connect to SQL Server: {Message}", e.GetBaseException().Message);
                logger.LogDebug(e, "Full SQL Server connection exception");
                throw new DatabaseConnectionException($"Failed to connect to SQL Server: {e.GetBaseException().Message}", e);
            }

            if (statementTimeout > -1)
                serverConnection.StatementTimeout = statementTimeout;

            var server      = new Server(serverConnection);
            var executeType = ExecutionTypes.Default;
            var inTransaction = false;
            // The summary starts from the current ConnectionSummary, which may still be blank for
            // provider-based sessions because the connection is opened only later.
            var logging       = new MicrosoftDeploymentLogging(logger) { DeploymentSummary = new DeploymentSummary(ConnectionSummary) };

            // Server messages raised while the scripts run go to the deployment logger; the
            // handler is removed in the outer finally.
            server.ConnectionContext.InfoMessage += logging.ConnectionContext_InfoMessage;

            try
            {
                InitializeConnectionSummary(conn);
                logger.LogInformation("Database: {ConnectionSummary}", ConnectionSummary);

                logger.LogInformation("Starting transaction...");
                try
                {
                    // The exception filter lets a DatabaseConnectionException pass through
                    // unchanged, while any other failure has its SqlErrors logged one by one and
                    // is then wrapped.
                    server.ConnectionContext.BeginTransaction();
                }
                catch (Exception e) when (e is not DatabaseConnectionException)
                {
                    logger.LogError("Failed to connect to SQL Server database: {Message}", e.GetBaseException().Message);
                    if (e.InnerException is SqlException sqlEx)
                    {
                        foreach (SqlError error in sqlEx.Errors)
                            logger.LogError("  SQL Error {Number}: {Message}", error.Number, error.Message);
                    }

                    logger.LogDebug(e, "Full SQL Server connection exception");
                    throw new DatabaseConnectionException($"Failed to connect to SQL Server: {e.GetBaseException().Message}", e);
                }
                // From here on, any early return or exception leaves this true, so the outer
                // finally rolls back.
                inTransaction = true;

                // The connection's current database, the base for per-item target database overrides.
                string defaultDatabase = conn.Database;

                // Cancellation is checked only between items; a script that is already running is
                // interrupted through the token registration further down.
                foreach (var item in scripts)
                {
                    try
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            logger.LogWarning("Cancelling...");
                            logging.DeploymentSummary.WasCancelled = true;
                            return logging.DeploymentSummary;
                        }

                        // Resolve a per-item target database override against the connection's
                        // default database, and switch to it if it differs.
                        string targetDatabase = defaultDatabase;
                        if (!string.IsNullOrWhiteSpace(item.TargetDatabaseExpression))
                        {
                            // A failed resolution throws, which the generic catch below records as
                            // an error for this item and not as a cancellation.
                            var resolved = DatabaseNameResolver.Resolve(item.TargetDatabaseExpression, defaultDatabase);
                            if (resolved.IsFailed)
                                throw new ApplicationException(
                                    $"Failed to resolve target database expression '{item.TargetDatabaseExpression}' against '{defaultDatabase}': " +
                                    string.Join("; ", resolved.Errors.Select(e => e.Message)));
                            targetDatabase = resolved.Value;
                        }

                        // Compares against the live connection database, which a previous item's
                        // USE may have changed, so each item switches only when needed.
                        if (!string.Equals(targetDatabase, conn.Database, StringComparison.Ordinal))
                        {
                            logger.LogInformation("Switching database context to {Database}", targetDatabase);
                            // Closing brackets are doubled inside the bracketed name, so a
                            // database named a]b becomes [a]]b].
                            server.ConnectionContext.ExecuteNonQuery($"USE [{targetDatabase.Replace("]", "]]")}];");
                        }

                        string scriptBatch = item.Script;

                        // A named file that does not exist marks the summary with errors; only
                        // StopOnError ends the run here, and otherwise the item goes on.
                        if (!string.IsNullOrWhiteSpace(item.FilePath) && !File.Exists(item.FilePath))
                        {
                            logger.LogError("File '{FilePath}' not found", item.FilePath);
                            logging.DeploymentSummary.HasErrors = true;
                            if (ExecutionType.StopOnError.Equals(type))
                                return logging.DeploymentSummary;
                        }

                        // Inline script text takes precedence; the file is read as UTF-8 only when
                        // no text was supplied.
                        if (string.IsNullOrEmpty(scriptBatch) && File.Exists(item.FilePath))
                        {
                            using var reader = new StreamReader(item.FilePath, System.Text.Encoding.UTF8);
                            scriptBatch = reader.ReadToEnd();
                        }

                        logger.LogInformation("Executing Script: {Context}", item.Context);

                        // Cancel the running batch when cancellation is requested.
                        using var cancellationRegistration = cancellationToken.Register(server.ConnectionContext.Cancel);

                        server.ConnectionContext.ExecuteNonQuery(scriptBatch, executeType);

                        logger.LogInformation("Completed Script: {Context}", item.Context);
                    }
                    catch (Exception e)
                    when (cancellationToken.IsCancellationRequested && MicrosoftCancellation.IsCancellation(e))
                    {
                        logger.LogWarning("Cancelled while a statement was running: {Message}", e.GetBaseException().Message);
                        logging.DeploymentSummary.WasCancelled = true;
                        return logging.DeploymentSummary;
                    }
                    catch (Exception e)
                    {
                        // Any failure marks HasErrors, which later forces a rollback even when the
                        // remaining items succeed.
                        logging.DeploymentSummary.HasErrors = true;
                        LogSqlExceptionDetails(logger, e, item.Context);
                        if (ExecutionType.StopOnError.Equals(type))
                            return logging.DeploymentSummary;
                    }
                    finally
                    {
                        try
                        {
                            // Runs after every item, whether it succeeded, failed or returned
                            // early; a throwing callback is logged and the run goes on.
                            callback?.Invoke();
                        }
                        catch (Exception e)
                        {
                            logger.LogWarning(e, "Deployment callback failed");
                        }
                    }
                }

                // Commits only when no item failed and the mode is Commit; a clean run in any
                // other mode is rolled back with a warning, and a failed run with an error.
                if (!logging.DeploymentSummary.HasErrors && CommitMode.Commit.Equals(commitMode))
                {
                    logger.LogInformation("Committing transaction...");
                    server.ConnectionContext.CommitTransaction();
                    inTransaction = false;
                }
                else if (!logging.DeploymentSummary.HasErrors)
                {
                    logger.LogWarning("Rolling back transaction...");
                    server.ConnectionContext.RollBackTransaction();
                    inTransaction = false;
                }
                else
                {
                    logger.LogError("Rolling back transaction...");
                    server.ConnectionContext.RollBackTransaction();
                    inTransaction = false;
                }
            }
            finally
            {
                // Reached after early returns such as cancellation or StopOnError, and after
                // uncaught exceptions, all of which leave the transaction open.
                if (inTransaction)
                {
                    try
                    {
                        logger.LogError("Rolling back transaction...");
                        server.ConnectionContext.RollBackTransaction();
                    }
                    catch (Exception rollbackEx)
                    {
                        // Best-effort: a failed rollback must not mask the original failure.
                        logger.LogError(rollbackEx, "Failed to roll back transaction - database may be in an inconsistent state");
                    }
                }

                server.ConnectionContext.InfoMessage -= logging.ConnectionContext_InfoMessage;
            }

            return logging.DeploymentSummary;
        }

        /// <summary>
        /// Builds a connection with this session's settings only so ClearPool can find and empty
        /// the pool for that connection string; the connection itself is never opened.
        /// </summary>
        public void Close()
        {
            using var conn = GetMicrosoftConnection();
            SqlConnection.ClearPool(conn);
        }

        /// <summary>
        /// Fills the summary once from the opened connection, for example srv01\Sales, and leaves
        /// any non-blank value untouched.
        /// </summary>
        private void InitializeConnectionSummary(SqlConnection connection)
        {
            if (string.IsNullOrWhiteSpace(ConnectionSummary))
                ConnectionSummary = connection.DataSource + "\\" + connection.Database;
        }

        /// <summary>
        /// Looks for a SqlException on the exception itself, its inner exception, or its base
        /// exception, and falls back to the base message when none is found.
        /// </summary>
        private static void LogSqlExceptionDetails(ILogger logger, Exception e, string scriptContext)
        {
            var sqlException = e as SqlException
                            ?? e.InnerException as SqlException
                            ?? e.GetBaseException() as SqlException;

            if (sqlException == null)
            {
                logger.LogError("Deployment Failed on script '{Script}': {Message}", scriptContext, e.GetBaseException().Message);
                return;
            }

            // Entries with class 0 and number 0, such as PRINT output, are logged as information
            // so messages printed before the failure stay visible.
            foreach (SqlError error in sqlException.Errors)
            {
                if (error.Class == 0 && error.Number == 0 && !string.IsNullOrWhiteSpace(error.Message))
                    logger.LogInformation("{Message}", error.Message);
            }

            var errorMessages = new List<string>();
            foreach (SqlError error in sqlException.Errors)
            {
                // With two real errors and one PRINT entry, this collects two messages and the
                // header reports 2 errors.
                if (error.Class != 0 || error.Number != 0)
                    errorMessages.Add(error.Message.TrimEnd());
            }

            if (errorMessages.Count > 0)
            {
                logger.LogError("Deployment Failed on script '{Script}' ({ErrorCount} errors):", scriptContext, errorMessages.Count);
                foreach (var msg in errorMessages)
                    logger.LogError("{Message}", msg);
            }
            else
            {
                // Used when the SqlException holds only informational entries, so the failure
                // still gets one error line.
                logger.LogError("Deployment Failed on script '{Script}': {Message}", scriptContext, e.GetBaseException().Message);
            }
        }
    }
}
