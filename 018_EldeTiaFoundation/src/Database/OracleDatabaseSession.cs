/*
 * Runs SQL against an Oracle database through ODP.NET, building a provider connection string from
 * the stored OracleConnectionString settings on every call. Each public operation opens its own
 * short-lived OracleConnection, so no connection stays open between calls; the shared state is the
 * settings, a masked summary computed once in the constructor, and the loggers. ExecuteScripts is
 * the deployment path: it opens one connection and transaction, enables DBMS_OUTPUT, splits each
 * script into statements with SplitSqlStatements, and runs them in order. It then commits or rolls
 * back according to the error state and commit mode. Close clears the provider's connection pool
 * for this session's connection string.
 */
using EldeTia.Core.Models.Interfaces;
using EldeTia.Foundation.Database.Exceptions;
using EldeTia.Foundation.Database.Interfaces;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;

namespace EldeTia.Foundation.Database
{
    /// <summary>
    /// Implements IDatabaseSession for Oracle; instances keep only configuration, so each method
    /// call runs independently of the others.
    /// </summary>
    public class OracleDatabaseSession : IDatabaseSession
    {
        private String _applicationName;
        private OracleConnectionString _connectionString;
        private readonly string _connectionSummary;
        /// <summary>
        /// Query run by TestConnection; DUAL holds exactly one row in Oracle, so a successful read
        /// shows that the session can open, execute and fetch.
        /// </summary>
        private readonly string validateSql = "SELECT 1 FROM DUAL";
        private readonly Catel.Logging.ILog log = Catel.Logging.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Deployment progress and script errors go to the logger for the DeploymentLogType
        /// category, kept apart from the class logger that reports connection-type errors.
        /// </summary>
        private readonly Catel.Logging.ILog logDeploy = Catel.Logging.LogManager.GetLogger(typeof(DeploymentLogType));

        public OracleDatabaseSession(OracleConnectionString connectionString, string applicationName = null)
        {
            this._connectionString = connectionString;
            this._applicationName = applicationName;
            // The masked summary is built once here, so it reflects the settings at construction;
            // for an unrecognised connection type it becomes empty instead of throwing, so
            // construction does not fail.
            this._connectionSummary = GenerateHiddenConnection();
        }

        /// <summary>
        /// Basic template: {0} is the authentication part, {1} host, {2} port, and {3} to {5} are
        /// the optional SERVICE_NAME, INSTANCE_NAME and SID clauses, each already wrapped in its
        /// own parentheses, so an empty one simply disappears.
        /// </summary>
        private static readonly string ORACLE_BASIC_CONNECTIONSTRING_TEMPLATE =
            @"{0}; Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={1})(PORT={2}))(CONNECT_DATA=({3}{4}{5})))";

        private static readonly string ORACLE_DATA_SOURCE_CONNECTION_STRING_TEMPLATE =
            @"{0};Data Source={1}";

        private static readonly string ORACLE_USERNAME_PASSWORD_CONNECTION_STRING_TEMPLATE =
            @"User Id={0};Password={1}";

        private static readonly string ORACLE_WINDOWS_CONNECTION_STRING_TEMPLATE =
            @"Integrated Security=yes";

        /// <summary>
        /// Words that SplitSqlStatements tests each piece against, after removing 'PROMPT' from the
        /// piece and upper-casing it; a matching piece is skipped.
        /// </summary>
        private static readonly List<String> IGNORED_STATEMENTS = new List<String>() {
            "talk", "prompt"
        };

        public DatabaseVendor DatabaseVendor
        {
            get { return DatabaseVendor.Oracle;}
        }

        private String _schemaName = String.Empty;

        public string SchemaName
        {
            get { return _schemaName; }
            set { _schemaName = value; }
        }

        public String ApplicationName
        {
            get { return _applicationName; }
        }

        public String ConnectionString
        {
            get { return _connectionString.ConnectionString; }
        }

        public string NativeConnectionString
        {
            // Recomputed on every read and carries the real password, unlike ConnectionSummary,
            // which masks it.
            get { return GenerateConnection(); }
        }

        public string ConnectionSummary
        {
            get { return _connectionSummary; }
        }

        public string ConnectionName
        {
            get { return _connectionString.ConnectionName; }
        }

        /// <summary>
        /// Builds the provider string in two steps: an authentication prefix, then the data source
        /// chosen by ConnectionType. Any Authentication value other than Password or Windows leaves
        /// the prefix empty, so the Basic and DataSource forms then begin with ';'. Example:
        /// Password auth with user u, password p, host h, port 1521 and only a service name S gives
        /// 'User Id=u;Password=p; Data
        /// Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=h)(PORT=1521))(CONNECT_DATA=((SERVICE_NAME=S))))'.
        /// </summary>
        private String GenerateConnection()
        {
            String authTemplate = String.Empty;

            if (Authentication.Password.Equals(_connectionString.Authentication))
            {
                authTemplate = String.Format(ORACLE_USERNAME_PASSWORD_CONNECTION_STRING_TEMPLATE, _connectionString.Username, _connectionString.Password);
            }
            else if (Authentication.Windows.Equals(_connectionString.Authentication))
            {
                authTemplate = ORACLE_WINDOWS_CONNECTION_STRING_TEMPLATE;
            }

            if (OracleConnectionType.Basic.Equals(_connectionString.ConnectionType))
            {
                return String.Format(ORACLE_BASIC_CONNECTIONSTRING_TEMPLATE,
                    authTemplate,
                    _connectionString.Hostname,
                    _connectionString.Port,
                    String.IsNullOrWhiteSpace(_connectionString.ServiceName) ? String.Empty : String.Format("(SERVICE_NAME={0})", _connectionString.ServiceName),
                    String.IsNullOrWhiteSpace(_connectionString.InstanceName) ? String.Empty : String.Format("(INSTANCE_NAME={0})", _connectionString.InstanceName),
                    String.IsNullOrWhiteSpace(_connectionString.OracleSID) ? String.Empty : String.Format("(SID={0})", _connectionString.OracleSID));
            }
            else if (OracleConnectionType.DataSource.Equals(_connectionString.ConnectionType))
            {
                return String.Format(ORACLE_DATA_SOURCE_CONNECTION_STRING_TEMPLATE,
                    authTemplate, _connectionString.DataSource);
            }
            else if (OracleConnectionType.Custom.Equals(_connectionString.ConnectionType))
            {
                // A custom string is used as a format pattern: {0} receives the username and {1}
                // the password, and the authentication prefix is not used; any literal brace in it
                // must be doubled or String.Format throws.
                return String.Format(_connectionString.CustomConnectionString,
                    _connectionString.Username,
                    _connectionString.Password);
            }
            else
            {
                // Reached only for a ConnectionType outside the three handled values, so any
                // method that builds a connection string fails here; TestConnection wraps this
                // like any other failure.
                throw log.ErrorAndCreateException<DatabaseException>("Unable To Determine Connection Type");
            }
        }

        /// <summary>
        /// Mirrors GenerateConnection step for step but passes asterisks in place of the password
        /// in both the password and custom forms.
        /// </summary>
        private String GenerateHiddenConnection()
        {
            String authTemplate = String.Empty;

            if (Authentication.Password.Equals(_connectionString.Authentication))
            {
                authTemplate = String.Format(ORACLE_USERNAME_PASSWORD_CONNECTION_STRING_TEMPLATE, _connectionString.Username, "*****");
            }
            else if (Authentication.Windows.Equals(_connectionString.Authentication))
            {
                authTemplate = ORACLE_WINDOWS_CONNECTION_STRING_TEMPLATE;
            }

            if (OracleConnectionType.Basic.Equals(_connectionString.ConnectionType))
            {
                return String.Format(ORACLE_BASIC_CONNECTIONSTRING_TEMPLATE,
                    authTemplate,
                    _connectionString.Hostname,
                    _connectionString.Port,
                    String.IsNullOrWhiteSpace(_connectionString.ServiceName) ? String.Empty : String.Format("(SERVICE_NAME={0})", _connectionString.ServiceName),
                    String.IsNullOrWhiteSpace(_connectionString.InstanceName) ? String.Empty : String.Format("(INSTANCE_NAME={0})", _connectionString.InstanceName),
                    String.IsNullOrWhiteSpace(_connectionString.OracleSID) ? String.Empty : String.Format("(SID={0})", _connectionString.OracleSID));
            }
            else if (OracleConnectionType.DataSource.Equals(_connectionString.ConnectionType))
            {
                return String.Format(ORACLE_DATA_SOURCE_CONNECTION_STRING_TEMPLATE,
                    authTemplate, _connectionString.DataSource);
            }
            else if (OracleConnectionType.Custom.Equals(_connectionString.ConnectionType))
            {
                return String.Format(_connectionString.CustomConnectionString,
                    _connectionString.Username,
                    "*****");
            }
            else
            {
                // Returning empty here, unlike GenerateConnection, lets the constructor finish for
                // any ConnectionType.
                return String.Empty;   
            }
        }

        /// <summary>
        /// Runs a single command with no info-message handler.
        /// </summary>
        public void ExecuteNonQuery(String sql)
        {
            ExecuteNonQuery(sql, null);
        }

        /// <summary>
        /// Opens a fresh connection per call. The handler is attached only after Open succeeds and
        /// detached in finally, so server messages raised during this command reach the caller and
        /// the subscription ends before the connection is disposed, even when the command throws.
        /// </summary>
        public void ExecuteNonQuery(String sql, OracleInfoMessageEventHandler msgHandler)
        {
            using (var connection = new OracleConnection(GenerateConnection()))
            {
                connection.Open();
                OracleInfoMessageEventHandler messageHandler = msgHandler;
                if (messageHandler != null) connection.InfoMessage += messageHandler;
                try
                {
                    using (var command = new OracleCommand(sql, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                finally
                {
                    if (messageHandler != null) connection.InfoMessage -= messageHandler;
                }
            }
        }

        public DataSet ExecuteQuery(String query)
        {
            return ExecuteQuery(query, null);
        }

        public DataSet ExecuteQuery(String query, OracleInfoMessageEventHandler msgHandler)
        {
            // Oracle rejects a plain SQL statement that ends in a semicolon, so after trimming
            // whitespace one trailing ';' is removed; ' SELECT * FROM t; ' becomes 'SELECT * FROM
            // t'. Only one is removed, and ExecuteNonQuery does no such trimming.
            var sql = query.Trim();
            if (sql.EndsWith(";")) sql = sql.Substring(0, sql.Length - 1);
            using (var connection = new OracleConnection(GenerateConnection()))
            {
                connection.Open();
                OracleInfoMessageEventHandler messageHandler = msgHandler;
                if (messageHandler != null) connection.InfoMessage += messageHandler;
                try
                {
                    using (var command = new OracleCommand(sql, connection))
                    {
                        using (var adapter = new OracleDataAdapter(command))
                        {
                            var dataSet = new DataSet();
                            // The DataSet is returned from inside the using blocks; the adapter,
                            // command and connection are disposed afterward, and the DataSet stays
                            // usable because it is disconnected and holds its own rows.
                            int recordCount = adapter.Fill(dataSet);
                            return dataSet;
                        }
                    }
                }
                finally
                {
                    if (messageHandler != null) connection.InfoMessage -= messageHandler;
                }
            }
        }

        /// <summary>
        /// Returns an unopened connection; the caller owns it and must open and dispose it.
        /// </summary>
        public DbConnection GetConnection()
        {
            return new OracleConnection(GenerateConnection());
        }

        /// <summary>
        /// Opens a connection, runs validateSql and reads every row. Any failure, provider or
        /// otherwise, is rethrown as DatabaseConnectionException whose message is the inner
        /// exception's message when one exists, with the original exception kept as its inner
        /// exception.
        /// </summary>
        public void TestConnection()
        {
            try
            {
                using (var connection = new OracleConnection(GenerateConnection()))
                {
                    connection.Open();
                    using (var command = new OracleCommand(validateSql, connection))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                            }
                        }
                    }
                }
            }
            catch (OracleException ex)
            {
                var message = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                throw new DatabaseConnectionException(message, ex);
            }
            catch (Exception ex)
            {
                var message = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                throw new DatabaseConnectionException(message, ex);
            }
        }

        /// <summary>
        /// Nothing stays open between calls, so closing means clearing the ODP.NET pool for this
        /// connection string; the temporary connection is never opened and only identifies which
        /// pool to clear.
        /// </summary>
        public void Close()
        {
            using (var conn = new OracleConnection(GenerateConnection()))
            {
                OracleConnection.ClearPool(conn);
            }
        }

        /// <summary>
        /// Splits a script around its first 'TYPE': the text before it becomes separate statements,
        /// the text from 'TYPE' through four characters starting at the last 'as' is one statement,
        /// and the rest is split again. A script with no 'TYPE', or whose last 'as' comes before
        /// it, is returned whole as one statement. Matching is case-insensitive and plain
        /// substring, so 'TYPE' or 'as' inside other words also count.
        /// </summary>
        private string[] SplitSqlStatements(string sqlScript)
        {
            List<string> output = new List<string>();
            int typeLocation = sqlScript.IndexOf("TYPE", StringComparison.OrdinalIgnoreCase);
            int bodyLocation = sqlScript.LastIndexOf("as", StringComparison.OrdinalIgnoreCase);
            if (typeLocation < 0 || bodyLocation < typeLocation)
            {
                output.Add(sqlScript);
                return output.ToArray();
            }
            string declareSection = sqlScript.Substring(0, typeLocation);
            StringBuilder sb = new StringBuilder();
            foreach (string declareSectionLine in declareSection.Split(new string[] { "*/", ";" }, StringSplitOptions.None))
            {
                string sqlDeclareItem = declareSectionLine.Trim();
                if (sqlDeclareItem.StartsWith("--"))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(sqlDeclareItem))
                {
                    continue;
                }
                if (IGNORED_STATEMENTS.Contains(sqlDeclareItem.Replace("PROMPT", "").ToUpper()))
                {
                    continue;
                }

                sb.Append(sqlDeclareItem);
                sb.Append(";");

                // A ';' has just been appended, so this check always holds and each kept piece
                // becomes its own statement, ending in ';' whether or not the source piece did.
                if (sb.ToString().EndsWith(";"))
                {
                    output.Add(sb.ToString());
                    sb.Clear();
                }
            }
            // Example: with the last 'as' at index 40, this statement runs from typeLocation up to
            // but not including index 44, that is the 'as' and the two characters after it,
            // clamped to the script length.
            output.Add(sqlScript.Substring(typeLocation, Math.Min(bodyLocation + 4, sqlScript.Length) - typeLocation));

            // The remainder after that cut is split the same way as the declare section, with the
            // builder cleared first.
            string sqlBodyBeforeBreak = sqlScript.Substring(Math.Min(bodyLocation + 4, sqlScript.Length));
            if (!string.IsNullOrEmpty(sqlBodyBeforeBreak))
            {
                sb.Clear();
                foreach (string sqlBodyBeforeBreakLine in sqlBodyBeforeBreak.Split(new string[] { "*/", ";" }, StringSplitOptions.None))
                {
                    string sqlBodyItem = sqlBodyBeforeBreakLine.Trim();
                    if (sqlBodyItem.StartsWith("--"))
                    {
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(sqlBodyItem))
                    {
                        continue;
                    }
                    if (IGNORED_STATEMENTS.Contains(sqlBodyItem.Replace("PROMPT", "").ToUpper()))
                    {
                        continue;
                    }
                    sb.Append(sqlBodyItem);
                    sb.Append(";");
                    if (sb.ToString().EndsWith(";"))
                    {
                        output.Add(sb.ToString());
                        sb.Clear();
                    }
                }
            }

            return output.ToArray();
        }

        /// <summary>
        /// Runs all scripts on one connection inside one transaction. Server info messages go to
        /// the OracleDeploymentLogging instance, whose DeploymentSummary is the result. The
        /// callback runs once when the script loop ends, however it ends, and before the commit or
        /// rollback decision.
        /// </summary>
        public DeploymentSummary ExecuteScripts(List<IScriptItem> scripts, CommitMode commitMode, ExecutionType type, Action callback)
        {
            var logger = new OracleDeploymentLogging(logDeploy);
            logger.DeploymentSummary = new DeploymentSummary();
            var handler = new OracleInfoMessageEventHandler(logger.ConnectionContext_InfoMessage);

            using (OracleConnection connection = new OracleConnection(GenerateConnection()))
            {
                OracleTransaction transaction = null;
                try
                {
                    connection.Open();
                    connection.InfoMessage += handler;

                    logDeploy.Info("Preparing The Deployment");

                    // All commands below run on this connection while the transaction is open; the
                    // decision after the loop commits it or rolls it back.
                    transaction = connection.BeginTransaction();
                    try
                    {
                        //Prepare For DBMS Output
                        using (var command = new OracleCommand("BEGIN DBMS_OUTPUT.ENABLE(2000000000); END;", connection))
                        {
                            command.ExecuteNonQuery();
                        }

                        //Execute All Target Scripts
                        foreach (var script in scripts)
                        {
                            try
                            {
                                // The script's OnError handler is subscribed to logger.Log only
                                // while this script runs and removed in finally, so log events
                                // reach the handler of the script being executed.
                                logger.Log += script.OnError;
                                var source = script.Script;
                                // A missing file ends the deployment under STOP_ON_ERROR, and only
                                // then is HasErrors set; otherwise execution goes on with the
                                // inline text, and if that is empty nothing runs for this script.
                                // The early return leaves the transaction open, so the outer
                                // finally rolls it back.
                                if (!File.Exists(script.FilePath))
                                {
                                    logDeploy.Error(String.Format("File '{0}' Doesn't Exists", script.FilePath));
                                    if (ExecutionType.STOP_ON_ERROR.Equals(type))
                                    {
                                        logger.DeploymentSummary.HasErrors = true;
                                        return logger.DeploymentSummary;
                                    }
                                }
                                // Inline text takes priority; the file is read only when the
                                // inline text is null or empty.
                                if (String.IsNullOrEmpty(source) && File.Exists(script.FilePath))
                                {
                                    using (StreamReader reader = new StreamReader(script.FilePath))
                                    {
                                        source = reader.ReadToEnd();
                                    }
                                }
                                if (!String.IsNullOrEmpty(script.Context)) logDeploy.Info(String.Format("Executing Script '{0}'", script.Context));
                                var statements = String.IsNullOrEmpty(source) ? new string[0] : SplitSqlStatements(source);
                                foreach (string statement in statements)
                                {
                                    using (var command = new OracleCommand(statement, connection))
                                    {
                                        command.ExecuteNonQuery();
                                    }
                                }
                                // Flushed after each script, while that script's OnError handler
                                // is still subscribed.
                                logger.Flush(connection);
                                if (!String.IsNullOrEmpty(script.Context)) logDeploy.Info(String.Format("Completed Executing Script '{0}'", script.Context));
                            }
                            finally
                            {
                                logger.Log -= script.OnError;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This catch wraps the whole loop, so the first failing statement ends all
                        // remaining scripts for either execution type; the type only decides
                        // whether to return here, leaving the open transaction for the outer
                        // finally to roll back, or to fall through to the rollback branch below.
                        logger.DeploymentSummary.HasErrors = true;
                        logDeploy.Error(ex.Flatten());
                        if (ExecutionType.STOP_ON_ERROR.Equals(type)) return logger.DeploymentSummary;
                    }
                    finally
                    {
                        if (callback != null) callback();
                    }

                    // Commit happens only with no errors and COMMIT mode; any other mode with no
                    // errors still rolls back. Setting transaction to null marks it finished so
                    // the outer finally does not roll it back again.
                    if (!logger.DeploymentSummary.HasErrors && CommitMode.COMMIT.Equals(commitMode))
                    {
                        logDeploy.Info("Committing The Deployment");
                        if (transaction != null) transaction.Commit();
                        transaction = null;
                    }
                    else if (!logger.DeploymentSummary.HasErrors)
                    {
                        logDeploy.Warning("Deployment Completed Successfully?  Rolling Back Due To Deployment Scenario");
                        if (transaction != null) transaction.Rollback();
                        transaction = null;
                    }
                    else
                    {
                        logDeploy.Error("Deployment Completed Successfully?  Rolling Back Due To Errors");
                        if (transaction != null) transaction.Rollback();
                        transaction = null;
                    }
                }
                finally
                {
                    // Detaches the info-message handler and rolls back any transaction still open,
                    // as after an early return or after a failure outside the inner catch such as
                    // a failing Commit; a rollback failure is swallowed so it does not replace the
                    // original outcome.
                    connection.InfoMessage -= handler;
                    if (transaction != null)
                    {
                        try
                        {
                            logDeploy.Error("Unhandled Exception.  Rolling Back To Make Sure State Is Proper");
                            transaction.Rollback();
                        }
                        catch (Exception)
                        {
                            //Unable To Rollback - Do Nothing
                        }
                    }
                }
            }
            // Reached after a commit or rollback; the caller reads the outcome from HasErrors in
            // the summary together with the commit mode it passed.
            return logger.DeploymentSummary;
        }
    }
}
