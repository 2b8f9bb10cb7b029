using System.Data;

namespace EldeTia.Database.Services;

/// <summary>
/// A connection to no database, for scripting a data document without one: it starts open (the scripters
/// refuse a closed connection), opens and closes,
/// names the database it was given, and refuses anything that would reach a server.
/// </summary>
public sealed class OfflineDbConnection(string? database) : IDbConnection
{
    private string _database = database ?? string.Empty;

    public string ConnectionString { get; set; } = string.Empty;

    public int ConnectionTimeout => 0;

    public string Database => _database;

    public ConnectionState State { get; private set; } = ConnectionState.Open;

    public void Open() => State = ConnectionState.Open;

    public void Close() => State = ConnectionState.Closed;

    public void ChangeDatabase(string databaseName) => _database = databaseName;

    public IDbTransaction BeginTransaction() => throw Offline();

    public IDbTransaction BeginTransaction(IsolationLevel il) => throw Offline();

    public IDbCommand CreateCommand() => throw Offline();

    public void Dispose() => Close();

    private static InvalidOperationException Offline() =>
        new("This connection is offline: a data document is being scripted without a database");
}
