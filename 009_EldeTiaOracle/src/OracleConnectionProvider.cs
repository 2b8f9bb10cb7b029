/*
 * Supplies Oracle connections and sessions from one parsed connection string plus optional wallet
 * and TNS admin paths. The constructor folds those paths into an OracleConnectionStringBuilder.
 * GetConnection and GetConnectionAsync return a new connection from OracleConnectionFactory on
 * each call, using the current SchemaName. The two test methods open one such connection, log the
 * outcome and close it.
 */
using EldeTia.Common.Logging;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Data;
using System.Threading.Tasks;

namespace EldeTia.Oracle
{
  public class OracleConnectionProvider : IOracleConnectionProvider, EldeTia.Database.Provider.IConnectionProvider
  {
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Built once in the constructor; ConnectionString reads its current text, so the wallet and
    /// TNS admin set there are included.
    /// </summary>
    private OracleConnectionStringBuilder _connectionStringBuilder;
    public string WalletLocation { get; }
    public string TnsAdmin { get; }
    public string ConnectionString => _connectionStringBuilder.ConnectionString;
    public string ConnectionName { get; set; }
    /// <summary>
    /// Empty by default, which makes the factory skip the schema switch; a value set later applies
    /// only to connections and sessions created afterwards.
    /// </summary>
    public string SchemaName { get; set; } = string.Empty;

    public OracleConnectionProvider(string connectionString, string connectionName, string walletLocation, string tnsAdmin)
    {
      _connectionStringBuilder = new OracleConnectionStringBuilder(connectionString);
      WalletLocation = walletLocation;
      TnsAdmin = tnsAdmin;
      ConnectionName = connectionName;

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
    /// Returns true only if the connection opens. Any exception, whether from creating or from
    /// opening the connection, is logged and yields false. The finally block closes and disposes
    /// the connection and swallows errors from that cleanup, so they cannot replace the result.
    /// Despite the async signature, Open is called synchronously.
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
      IDbConnection? connection = null;
      try
      {
        connection = await this.GetConnectionAsync();
        if (connection.State != ConnectionState.Open)
        {
          connection.Open();
        }

        Logger.Log(LogLevel.Information, "Connected to Oracle: " + connection.Database);
        return true;
      }
      catch (Exception ex)
      {
        Logger.Log(LogLevel.Error, ex, "Connection to Oracle Failed");
      }
      finally
      {
        try
        {
          if (connection is not null)
          {
            connection.Close();
            connection.Dispose();
          }
        }
        catch (Exception)
        {
        }
      }

      return false;
    }

    /// <summary>
    /// Synchronous twin of TestConnectionAsync, with the same result and cleanup rules.
    /// </summary>
    public bool TestConnection()
    {
      IDbConnection? connection = null;
      try
      {
        connection = this.GetConnection();
        if (connection.State != ConnectionState.Open)
        {
          connection.Open();
        }

        Logger.Log(LogLevel.Information, "Connected to Oracle: " + connection.Database);
        return true;
      }
      catch (Exception ex)
      {
        Logger.Log(LogLevel.Error, ex, "Connection to Oracle Failed");
      }
      finally
      {
        try
        {
          if (connection is not null)
          {
            connection.Close();
            connection.Dispose();
          }
        }
        catch (Exception)
        {
        }
      }

      return false;
    }

    /// <summary>
    /// Each call returns a new, unopened connection, which the caller opens and disposes.
    /// </summary>
    public IDbConnection GetConnection()
    {
      return OracleConnectionFactory.Create(this.ConnectionString, this.WalletLocation, this.TnsAdmin, this.SchemaName);
    }

    /// <summary>
    /// Completes at once through Task.FromResult; no asynchronous work happens here.
    /// </summary>
    public Task<IDbConnection> GetConnectionAsync()
    {
      IDbConnection connection = OracleConnectionFactory.Create(this.ConnectionString, this.WalletLocation, this.TnsAdmin, this.SchemaName);
      return Task.FromResult(connection);
    }

    /// <summary>
    /// The session is built from the builder and ConnectionName rather than from the
    /// ConnectionString text, and it receives the SchemaName current at this call.
    /// </summary>
    public IDatabaseSession GetDatabaseSession()
    {
      return new OracleDatabaseSession(this._connectionStringBuilder, this.ConnectionName)
      {
        SchemaName = this.SchemaName
      };
    }
  }
}
