/*
 * Creates an unopened Oracle connection from a connection string, optionally setting wallet and
 * TNS admin paths and arranging for a schema switch each time the connection opens.
 */
using Oracle.ManagedDataAccess.Client;
using System.Data;

namespace EldeTia.Oracle
{
  internal static class OracleConnectionFactory
  {
    public static OracleConnection Create(string connectionString,
    string? walletLocation,
    string? tnsAdmin,
    string? schemaName)
    {
      OracleConnection connection = new()
      {
        ConnectionString = connectionString
      };

      if (!string.IsNullOrWhiteSpace(walletLocation))
      {
        connection.WalletLocation = walletLocation;
      }

      if (!string.IsNullOrWhiteSpace(tnsAdmin))
      {
        connection.TnsAdmin = tnsAdmin;
      }

      // Blank values leave the driver defaults in place; the schema name is passed to
      // OracleIdentifier.Validate before it is concatenated into the ALTER SESSION text.
      if (!string.IsNullOrWhiteSpace(schemaName))
      {
        OracleIdentifier.Validate(schemaName, nameof(schemaName));
        // The handler fires on every state change but acts only when the new state is Open, so
        // reopening the same connection runs ALTER SESSION again.
        connection.StateChange += (sender, args) =>
        {
          if (args.CurrentState != ConnectionState.Open)
          {
            return;
          }

          using OracleCommand command = ((OracleConnection)sender).CreateCommand();
          command.CommandText = "ALTER SESSION SET CURRENT_SCHEMA = " + schemaName;
          command.ExecuteNonQuery();
        };
      }

      return connection;
    }
  }
}
