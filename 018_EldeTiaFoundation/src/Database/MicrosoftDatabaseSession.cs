/*
 * Runs SQL against a Microsoft SQL Server database that is described by a data source, a database
 * name and either Windows or user/password authentication. Every executing method builds a fresh
 * connection string from the current field values through ConnectionStringBuilder, then opens and
 * disposes its own connection, so changes made through the setters apply to the next call.
 * ExecuteNonQuery and ExecuteQuery each run one plain command and can forward server info messages
 * to a caller's handler. ExecuteScripts runs a list of scripts through SMO inside one transaction
 * and feeds server messages to MicrosoftDeploymentLogging, which fills the DeploymentSummary it
 * returns. Close clears the connection pool for the current connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using Catel;
using Catel.Logging;
using EldeTia.Core.Models.Interfaces;
using EldeTia.Foundation.Database.Exceptions;
using EldeTia.Foundation.Database.Interfaces;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace EldeTia.Foundation.Database
{
    /// <summary>
    /// Holds connection settings only; no connection is kept open between calls.
    /// </summary>
    public class MicrosoftDatabaseSession : IDatabaseSession
    {
        private string dataSourceName;
        private Authentication authentication;
        private string username;
        private string password;
        private string schemaName;
        private string databaseName;
        /// <summary>
        /// The same logger is handed to the MicrosoftDeploymentLogging created in ExecuteScripts,
        /// so script output and session messages go to one log.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(DeploymentLogType));
        /// <summary>
        /// TestConnection runs this query; it only has to return a row to show that the login and
        /// database can be reached.
        /// </summary>
        private readonly string _testQuery = "SELECT DB_NAME()";
        private readonly object _connectionLock = new Object();
        private string applicationName;
        /// <summary>
        /// Holds either the caller's name or, when none is given, the data source and database
        /// joined with an underscore.
        /// </summary>
        private string connectionNameField;

        public MicrosoftDatabaseSession(string connectionName,
            string dataSource,
            string databaseName,
            Authentication authentication,
            string username = null,
            string password = null,
            string applicationName = null)
        {
            this.dataSourceName = dataSource;
            this.databaseName = databaseName;
            this.authentication = authentication;
            this.username = username;
            this.password = password;
            this.applicationName = applicationName;
            // A null name falls back to "<dataSource>_<databaseName>", so data source srv01 and
            // database Sales give srv01_Sales. An empty string is kept as given.
            if (connectionName == null)
            {
                this.connectionNameField = String.Format("{0}_{1}", this.dataSourceName, this.databaseName);
            }
            else
            {
                this.connectionNameField = connectionName;
            }
        }

        /// <summary>
        /// Copies every setting, including the connection name, from the connection string object
        /// as is, so no fallback name is built here.
        /// </summary>
        public MicrosoftDatabaseSession(MicrosoftConnectionString connectionString,
            string applicationName = null)
        {
            this.dataSourceName = connectionString.DataSourceName;
            this.databaseName = connectionString.DatabaseName;
            this.authentication = connectionString.Authentication;
            this.username = connectionString.Username;
            this.password = connectionString.Password;
            this.applicationName = applicationName;
            this.connectionNameField = connectionString.ConnectionName;
        }

        #region IDatabaseSession implementation

        public DatabaseVendor DatabaseVendor
        {
            get { return DatabaseVendor.Microsoft; }
        }

        public String DataSourceName
        {
            get { return dataSourceName; }
        }

        public Authentication Authentication
        {
            get { return authentication; }
            set { authentication = value; }
        }

        public String Username
        {
            get { return username; }
            set { username = value; }
        }

        public String Password
        {
            get { return password; }
            set { password = value; }
        }

        public String SchemaName
        {
            get { return schemaName; }
            set { schemaName = value; }
        }

        public String DatabaseName
        {
            get { return databaseName; }
            set { databaseName = value; }
        }

        public String ApplicationName
        {
            get { return applicationName; }
        }

        /// <summary>
        /// Built through MicrosoftConnectionString from the current settings. ApplicationName is
        /// not passed, so it cannot appear in this string.
        /// </summary>
        public String ConnectionString
        {
            get
            {
                MicrosoftConnectionString msConnStr =
                    new MicrosoftConnectionString(this.ConnectionName, this.DataSourceName, this.DatabaseName, this.Authentication, this.Username, this.Password);

                return msConnStr.ConnectionString;
            }
        }

        /// <summary>
        /// Differs from ConnectionStringBuilder in two ways: a null application name or database
        /// becomes an empty string instead of being left unset, and IntegratedSecurity is never set
        /// to false explicitly.
        /// </summary>
        public String NativeConnectionString
        {
            get
            {
                var builder = new SqlConnectionStringBuilder();
                builder.DataSource = this.DataSourceName;
                builder.ApplicationName = this.ApplicationName ?? string.Empty;
                builder.InitialCatalog = this.DatabaseName ?? string.Empty;
                if (this.Authentication == Authentication.Windows)
                {
                    builder.IntegratedSecurity = true;
                }
                else
                {
                    builder.UserID = this.Username;
                    builder.Password = this.Password;
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Always uses the data source and database, even when ConnectionName holds a custom value.
        /// </summary>
        public String ConnectionSummary
        {
            get { return String.Format("{0}_{1}", this.dataSourceName, this.databaseName); }
        }

        public String ConnectionName
        {
            get { return this.connectionNameField; }
        }

        /// <summary>
        /// Every connection this class opens takes its string from here. It is rebuilt on each call
        /// from the current fields, so changes to Authentication, Username, Password and
        /// DatabaseName take effect on the next connection. A database name that is null, empty or
        /// whitespace leaves InitialCatalog unset, so the login's default database is used.
        /// </summary>
        private string ConnectionStringBuilder()
        {
            var builder = new SqlConnectionStringBuilder();

            if (this.ApplicationName != null)
            {
                builder.ApplicationName = this.ApplicationName;
            }

            // Any value other than Windows is treated as a SQL login. IntegratedSecurity is set to
            // false explicitly, so the stored user name and password are what authenticate.
            if (Authentication.Windows.Equals(this.Authentication))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = username;
                builder.Password = password;
            }

            builder.DataSource = this.dataSourceName;
            if (!string.IsNullOrWhiteSpace(this.databaseName))
            {
                builder.InitialCatalog = this.databaseName;
            }
            return builder.ConnectionString;
        }

        /// <summary>Execute non-quert SQL script. NOTE: no GO!</summary>
        public void ExecuteNonQuery(String sql)
        {
            this.ExecuteNonQuery(sql, null);
        }

        /// <summary>Execute non-quert SQL script. NOTE: no GO!</summary>
        public void ExecuteNonQuery(String sql, SqlInfoMessageEventHandler msgHandler)
        {
            // The whole text is sent as one command. That is why GO separators cannot be used: GO
            // is a client-side batch separator that the server does not accept.
            using (var connection = new SqlConnection(this.ConnectionStringBuilder()))
            {
                connection.Open();
                SqlInfoMessageEventHandler msgHandler2 = null;
                if (msgHandler != null)
                    msgHandler2 = msgHandler;

                try
                {
                    // The handler is attached after Open and detached in finally, even when the
                    // command throws, so it does not stay subscribed to the connection.
                    if (msgHandler2 != null)
                        connection.InfoMessage += msgHandler2;

                    using (var cmd = new SqlCommand(sql, connection))
                    {
                        // The affected-row count is discarded; failure is reported only by the
                        // exception propagating.
                        var rows = cmd.ExecuteNonQuery();
                    }
                }
                finally
                {
                    if (msgHandler2 != null)
                        connection.InfoMessage -= msgHandler2;
                }
            }
        }

        /// <summary>Execute query.</summary>
        public DataSet ExecuteQuery(String query)
        {
            return this.ExecuteQuery(query, null);
        }

        /// <summary>Execute query.</summary>
        public DataSet ExecuteQuery(String query, SqlInfoMessageEventHandler msgHandler)
        {
            using (var connection = new SqlConnection(ConnectionStringBuilder()))
            {
                connection.Open();
                SqlInfoMessageEventHandler msgHandler2 = null;
                if (msgHandler != null)
                {
                    msgHandler2 = msgHandler;
                }
                try
                {

                    DataSet dataSet = new DataSet();
                    if (msgHandler2 != null)
                        connection.InfoMessage += msgHandler2;

                    // The adapter adds one DataTable per result set the query returns. Because the
                    // connection is already open, Fill leaves it open, and the finally below
                    // detaches the handler before the using block disposes the connection.
                    using (var cmd = new SqlCommand(query, connection))
                    {
                        using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(dataSet);
                            return dataSet;
                        }
                    }
                }
                finally
                {
                    if (msgHandler2 != null)
                        connection.InfoMessage -= msgHandler2;
                }
            }
        }

        /// <summary>
        /// Returns a new connection that has not been opened; the caller opens it and must dispose
        /// it.
        /// </summary>
        public DbConnection GetConnection()
        {
            return new SqlConnection(ConnectionStringBuilder());
        }

        /// <summary> Test the connection</summary>
        public void TestConnection()
        {
            // Opens a connection and reads the test query's result to the end, so any failure from
            // login to execution surfaces as DatabaseConnectionException.
            try
            {
                using (var connection = new SqlConnection(this.ConnectionStringBuilder()))
                {
                    connection.Open();
                    using (var command = new SqlCommand(this._testQuery, connection))
                    using (var reader = command.ExecuteReader())
                    {
                        // The rows are only drained; the database name they return is not checked.
                        while (reader.Read())
                        {
                            /* do nothing else */
                        }
                    }
                }
            }
            catch (ConnectionFailureException fe)
            {
                // Uses the inner exception's message when there is one, otherwise the exception's
                // own message, and keeps the caught exception as the cause.
                string message = fe.InnerException == null ? fe.Message : fe.InnerException.Message;
                throw new DatabaseConnectionException(message, fe);
            }
            catch (Exception e)
            {
                // Wraps every other exception type the same way. ConnectionFailureException has to
                // be caught first because it is the more specific type.
                string message = e.InnerException == null ? e.Message : e.InnerException.Message;
                throw new DatabaseConnectionException(message, e);
            }
        }

        /// <summary>
        /// Execute scripts in transaction.
        /// </summary>
        /// <returns>list of errors</returns>
        public DeploymentSummary ExecuteScripts(
            List<IScriptItem> scripts,
            CommitMode commitMode,
            ExecutionType type,
            Action callback)
        {
            // Scripts run through SMO's ServerConnection rather than SqlCommand, which lets them
            // contain GO batch separators.
            using (var connection = new SqlConnection(ConnectionStringBuilder()))
            {
                var srvConnection = new ServerConnection(connection);
                var server = new Server(srvConnection);
                // With CONTINUE_ON_ERROR, SMO keeps running the remaining batches of a script
                // after one fails. Every other ExecutionType uses the default, which stops at the
                // failing batch.
                var t = ExecutionTypes.Default;
                if (type == ExecutionType.CONTINUE_ON_ERROR)
                    t = ExecutionTypes.ContinueOnError;

                // Records whether a transaction is still open, so the outer finally knows to roll
                // it back after an early return or an exception.
                var transaction = false;
                var logging = new MicrosoftDeploymentLogging(this._log)
                {
                    DeploymentSummary = new DeploymentSummary()
                };
                // Server info messages, including row-count lines, flow into logging, which adds
                // up per-table totals in its DeploymentSummary. Every return path hands back that
                // summary.
                var msgHandler = new SqlInfoMessageEventHandler(logging.ConnectionContext_InfoMessage);

                server.ConnectionContext.InfoMessage += msgHandler;

                try
                {
                    this._log.Info("Begin Transaction");
                    // All scripts share this single transaction, so nothing is committed unless
                    // the whole list succeeds and commitMode is COMMIT.
                    server.ConnectionContext.BeginTransaction();
                    transaction = true;

                    foreach (var script in scripts)
                    {
                        try
                        {
                            var sql = script.Script;

                            // A file path that is set but does not exist is logged. In other modes
                            // HasErrors is not set, and the script falls through to its inline
                            // text.
                            if (!string.IsNullOrWhiteSpace(script.FilePath) &&
                                (!File.Exists(script.FilePath)))
                            {
                                this._log.Error(string.Format("Unable to load file {0}, skipping!",
                                    script.FilePath));
                                // This early return sets HasErrors; the finally block
                                // still rolls back because the transaction is open.
                                if (ExecutionType.STOP_ON_ERROR.Equals(type))
                                {
                                    logging.DeploymentSummary.HasErrors = true;
                                    return logging.DeploymentSummary;
                                }
                            }

                            // Inline Script text takes precedence. The file is read as UTF-8 only
                            // when that text is null or empty and the file exists.
                            if (String.IsNullOrEmpty(sql) && File.Exists(script.FilePath))
                            {
                                using (var r = new StreamReader(script.FilePath, Encoding.UTF8))
                                {
                                    sql = r.ReadToEnd();
                                }
                            }

                            this._log.Info($"Start executing script {script.Context}");

                            // The returned count is not used; per-table counts arrive through the
                            // info message handler instead.
                            var rows = server.ConnectionContext.ExecuteNonQuery(sql, t);

                            this._log.Info($"End executing script {script.Context}");
                        }
                        catch (Exception e)
                        {
                            // A failing script marks the whole run as failed, which later forces a
                            // rollback even in CONTINUE_ON_ERROR mode. In STOP_ON_ERROR mode the
                            // remaining scripts are skipped.
                            logging.DeploymentSummary.HasErrors = true;
                            this._log.Error(e.Flatten());
                            if (ExecutionType.STOP_ON_ERROR.Equals(type))
                                return logging.DeploymentSummary;
                        }
                        finally
                        {
                            // Runs once for each script attempted, including one that fails or
                            // ends the run early, so it can drive a progress count.
                            callback?.Invoke();
                        }
                    }

                    // There are three outcomes. No errors and COMMIT commits. No errors with any
                    // other commit mode rolls back and logs a warning, so three clean scripts
                    // still run fully but leave no changes. Any error rolls back and logs an
                    // error.
                    if (!logging.DeploymentSummary.HasErrors && CommitMode.COMMIT.Equals(commitMode))
                    {
                        this._log.Info("Commit transaction");
                        server.ConnectionContext.CommitTransaction();
                        transaction = false;
                    }
                    else if(!logging.DeploymentSummary.HasErrors)
                    {
                        this._log.Warning("Rollback transaction");
                        server.ConnectionContext.RollBackTransaction();
                        transaction = false;
                    }
                    else
                    {
                        this._log.Error("Rollback transaction");
                        server.ConnectionContext.RollBackTransaction();
                        transaction = false;
                    }
                }
                finally
                {
                    // Transaction is still true here only after an early return or an exception.
                    // Rollback errors are swallowed so they do not replace the exception that is
                    // already propagating.
                    if (transaction)
                    {
                        try
                        {
                            this._log.Error("Rollback transaction");
                            server.ConnectionContext.RollBackTransaction();
                        }
                        catch (Exception)
                        {
                            // no-op
                        }
                    }

                    // Detached whatever the outcome, so the logging object is no longer subscribed
                    // to the connection context.
                    server.ConnectionContext.InfoMessage -= msgHandler;
                }

                return logging.DeploymentSummary;
            }
        }

        /// <summary>
        /// Clears the pool that matches this session's current connection string; the connection
        /// created here is never opened and only identifies that pool. Other sessions with an
        /// identical connection string share the pool and are affected too.
        /// </summary>
        public void Close()
        {
            using (var cn = new SqlConnection(this.ConnectionStringBuilder()))
            {
                SqlConnection.ClearPool(cn);
            }
        }
        #endregion
    }
}
