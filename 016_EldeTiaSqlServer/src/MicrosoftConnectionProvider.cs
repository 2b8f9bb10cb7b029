/*
 * Keeps one parsed SQL Server connection string and a name, and creates a new SqlConnection from
 * it on every request. Both connection tests open a fresh connection, log the result and return
 * false instead of throwing on any failure. Sessions take their connections from this provider.
 */
using System.Data;
using EldeTia.Common.Logging;
using EldeTia.Database.Provider;
using EldeTia.Foundation.Database.Interfaces;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace EldeTia.SqlServer;

/// <summary>
/// Holds one SQL Server connection configuration and hands out new, unopened connections each time.
/// </summary>
public class MicrosoftConnectionProvider : IConnectionProvider
{
	private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

	private readonly SqlConnectionStringBuilder _connectionStringBuilder;

	public string ConnectionString => _connectionStringBuilder.ConnectionString;
	public string ConnectionName { get; set; }
	public string SchemaName { get; set; } = "dbo";

	public MicrosoftConnectionProvider(string connectionString, string connectionName)
	{
		// A malformed connection string throws here, when the provider is built, not when a
		// connection is first made.
		_connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
		ConnectionName = connectionName;
	}

	public async Task<bool> TestConnectionAsync()
	{
		try
		{
			// The cast holds because GetConnectionAsync wraps GetConnection, which builds a
			// SqlConnection; disposal closes it.
			await using var connection = (SqlConnection)await GetConnectionAsync();
			await connection.OpenAsync();
			Logger.LogInformation("Connected to SQL Server: {Database}", connection.Database);
			return true;
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Connection to SQL Server failed");
			return false;
		}
	}

	public bool TestConnection()
	{
		try
		{
			using var connection = GetConnection();
			connection.Open();
			Logger.LogInformation("Connected to SQL Server: {Database}", connection.Database);
			return true;
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Connection to SQL Server failed");
			return false;
		}
	}

	/// <summary>
	/// The connection is not opened; the caller opens and disposes it.
	/// </summary>
	public IDbConnection GetConnection() => new SqlConnection(ConnectionString);

	/// <summary>
	/// No asynchronous work is done; the result is an already completed task.
	/// </summary>
	public Task<IDbConnection> GetConnectionAsync() => Task.FromResult(GetConnection());

	/// <summary>The session draws its connections from this provider; SchemaName is copied at call time.</summary>
	public IDatabaseSession GetDatabaseSession() => new MicrosoftDatabaseSession(this) { SchemaName = SchemaName };
}
