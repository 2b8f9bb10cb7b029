/*
 * Builds Oracle connections from a connection string plus optional wallet and TNS admin
 * directories, which the constructor folds into one OracleConnectionStringBuilder. The Get methods
 * create and open a connection. When SchemaName is set, they also switch the session's current
 * schema before returning the connection, and the caller then owns and disposes it. The Test
 * methods get a connection through those methods, log the outcome and close it again, turning any
 * failure into false. GetDatabaseSession hands the same builder object and the current SchemaName
 * to a new OracleDatabaseSession, so SchemaName should be set before calling it.
 */
namespace EldeTia.Oracle.Core
{

    using System;
    using System.Data;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging;
    using Oracle.ManagedDataAccess.Client;
    using EldeTia.Core.Logging;
    using EldeTia.Database.Provider;
    using EldeTia.Foundation.Database.Interfaces;

    public class OracleConnectionProvider : IConnectionProvider
    {
        /// <summary>
        /// Holds the caller's connection string with the wallet and TNS admin settings merged in.
        /// ConnectionString reads from it, and sessions from GetDatabaseSession receive this same
        /// object.
        /// </summary>
        private OracleConnectionStringBuilder _connectionStringBuilder;
        public string WalletLocation { get; }
        public string TnsAdmin { get; }
        public string ConnectionString => _connectionStringBuilder.ConnectionString;
        public string SchemaName { get; set; }
        public string ConnectionName { get; set; }
        private static  readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        
        public OracleConnectionProvider(string connectionString, string connectionName, string walletLocation, string tnsAdmin)
        {
            // The string is parsed here, so one the builder cannot parse fails in the constructor
            // rather than when a connection opens.
            _connectionStringBuilder = new OracleConnectionStringBuilder(connectionString);
            WalletLocation = walletLocation;
            TnsAdmin = tnsAdmin;
            ConnectionName = connectionName;

            // A blank or whitespace-only directory leaves whatever the connection string already
            // says for that setting untouched.
            if (!string.IsNullOrWhiteSpace(WalletLocation))
            {
                _connectionStringBuilder.WalletLocation = WalletLocation;
            }

            if (!string.IsNullOrWhiteSpace(TnsAdmin))
            {
                _connectionStringBuilder.TnsAdmin = TnsAdmin;
            }
        }


        /// <summary>
        /// Returns true only when a connection opens; any exception is logged and turned into false
        /// rather than passed on to the caller. The finally block closes and disposes the
        /// connection either way.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            IDbConnection connection = null;

            try
            {
                connection = await GetConnectionAsync();
                
                // GetConnectionAsync already returns an open connection, so this Open normally
                // does not run.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                Logger.LogInformation($"Connected to Oracle: {connection.Database}");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, $"Connection to Oracle Failed");
            }
            finally
            {
                // Errors while closing are swallowed so cleanup cannot replace the true or false
                // result with an exception.
                try
                {
                    if (connection != null)
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
                catch (Exception)
                {   // quash it
                }
            }

            return false;
        }


        /// <summary>
        /// Same flow as TestConnectionAsync, using GetConnection.
        /// </summary>
        public bool TestConnection()
        {
            IDbConnection connection = null;

            try
            {
                connection = GetConnection();
                
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                Logger.LogInformation($"Connected to Oracle: {connection.Database}");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, $"Connection to Oracle Failed");
            }
            finally
            {
                try
                {
                    if (connection != null)
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
                catch (Exception)
                {   // quash it
                }
            }

            return false;
        }


        /// <summary>
        /// Returns an already open connection that the caller must dispose.
        /// </summary>
        public IDbConnection GetConnection()
        {   
            var connection = new OracleConnection();
            connection.ConnectionString = ConnectionString;

            if (!string.IsNullOrWhiteSpace(WalletLocation))
            {
                connection.WalletLocation = WalletLocation;
            }

            if (!string.IsNullOrWhiteSpace(WalletLocation))
            {
                connection.WalletLocation = WalletLocation;
            }

            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // CURRENT_SCHEMA makes unqualified object names resolve in SchemaName for the rest of
            // this session. DBMS_ASSERT.SIMPLE_SQL_NAME rejects anything that is not a simple SQL
            // identifier, and binding keeps the value out of the command text. For example, "HR"
            // makes the session run ALTER SESSION SET CURRENT_SCHEMA = HR.
            if (!string.IsNullOrWhiteSpace(SchemaName))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "BEGIN EXECUTE IMMEDIATE 'ALTER SESSION SET CURRENT_SCHEMA = ' || DBMS_ASSERT.SIMPLE_SQL_NAME(:schemaName); END;";
                    command.Parameters.Add(new OracleParameter("schemaName", SchemaName));
                    command.ExecuteNonQuery();
                }
            }

            return connection;
        }


        /// <summary>
        /// Does the same work as GetConnection on the calling thread, including the blocking Open
        /// and schema switch, then wraps the open connection in an already completed task.
        /// </summary>
        public Task<IDbConnection> GetConnectionAsync()
        {
            var connection = new OracleConnection();
            connection.ConnectionString = ConnectionString;

            if (!string.IsNullOrWhiteSpace(WalletLocation))
            {
                connection.WalletLocation = WalletLocation;
            }

            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            if (!string.IsNullOrWhiteSpace(SchemaName))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "BEGIN EXECUTE IMMEDIATE 'ALTER SESSION SET CURRENT_SCHEMA = ' || DBMS_ASSERT.SIMPLE_SQL_NAME(:schemaName); END;";
                    command.Parameters.Add(new OracleParameter("schemaName", SchemaName));
                    command.ExecuteNonQuery();
                }
            }

            return Task.FromResult<IDbConnection>(connection);
        }


        /// <summary>
        /// Each call builds a new session. SchemaName is copied at this moment, so later changes on
        /// the provider do not reach sessions already handed out.
        /// </summary>
        public IDatabaseSession GetDatabaseSession()
        {
            return new OracleDatabaseSession(_connectionStringBuilder, ConnectionName)
            {
                SchemaName = SchemaName
            };
        }
    }
}
