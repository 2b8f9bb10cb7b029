/*
 * Fakes an ADO.NET connection so repository code can run without a database. Each command the
 * connection creates reports back to it, and the connection logs the command and asks a
 * caller-given function for the result. RecordingConnection hands out RecordingCommand instances
 * through CreateDbCommand. ExecuteScalar and ExecuteDbDataReader both go through Answer, so the
 * Commands list and the answer function see the same commands in call order. Parameters live in a
 * private list-backed collection, and Values exposes them by name so tests can assert what was
 * bound.
 */
using System.Collections;
using System.Data;
using System.Data.Common;

namespace EldeTia.Repository.Tests;

/// <summary>
/// A connection that records each command with its parameters and answers it through a function
/// (a DataTable becomes the reader's rows, an exception is thrown, anything else is the scalar).
/// </summary>
public class RecordingConnection(Func<RecordingCommand, object?> answer) : DbConnection
{
    /// <summary>
    /// Grows by one for each ExecuteScalar or reader call, in the order they run; ExecuteNonQuery
    /// never reaches it.
    /// </summary>
    public List<RecordingCommand> Commands { get; } = [];
    /// <summary>
    /// The command is logged before the function runs, so it appears in Commands even when the
    /// answer is an exception that is then thrown from here.
    /// </summary>
    internal object? Answer(RecordingCommand command)
    {
        Commands.Add(command);
        var result = answer(command);
        return result is Exception e ? throw e : result;
    }
    /// <summary>
    /// Starts as Closed, the enum's default value; Open and Close only flip this field and hold no
    /// resource.
    /// </summary>
    private ConnectionState _state;
    public override string ConnectionString { get; set; } = string.Empty;
    public override string Database => "fake";
    public override string DataSource => "fake";
    public override string ServerVersion => "1";
    public override ConnectionState State => _state;
    public override void ChangeDatabase(string databaseName) { }
    public override void Close() => _state = ConnectionState.Closed;
    public override void Open() => _state = ConnectionState.Open;
    /// <summary>
    /// Any code path that begins a transaction on this fake fails with NotSupportedException.
    /// </summary>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
    protected override DbCommand CreateDbCommand() => new RecordingCommand(this);
}

/// <summary>Type name holds "Oracle", as the query service detects Oracle connections.</summary>
public class FakeOracleConnection(Func<RecordingCommand, object?> answer) : RecordingConnection(answer);

/// <summary>
/// Answers come from the captured primary-constructor connection, not from the settable Connection
/// property, so reassigning Connection does not redirect them.
/// </summary>
public class RecordingCommand(RecordingConnection connection) : DbCommand
{
    private readonly ParameterList _parameters = new();
    /// <summary>
    /// Built fresh on each read; two parameters with the same name make ToDictionary throw
    /// ArgumentException.
    /// </summary>
    public Dictionary<string, object?> Values => _parameters.Items.ToDictionary(p => p.ParameterName, p => p.Value);
    public override string CommandText { get; set; } = string.Empty;
    public override int CommandTimeout { get; set; }
    public override CommandType CommandType { get; set; }
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    protected override DbConnection? DbConnection { get; set; } = connection;
    protected override DbParameterCollection DbParameterCollection => _parameters;
    protected override DbTransaction? DbTransaction { get; set; }
    public override void Cancel() { }
    public override void Prepare() { }
    protected override DbParameter CreateDbParameter() => new Parameter();
    /// <summary>
    /// Returns 0 without logging the command or calling the answer function.
    /// </summary>
    public override int ExecuteNonQuery() => 0;
    public override object? ExecuteScalar() => connection.Answer(this);
    /// <summary>
    /// The answer must be a DataTable: null fails with NullReferenceException and any other type
    /// with InvalidCastException, rather than yielding an empty reader.
    /// </summary>
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ((DataTable)connection.Answer(this)!).CreateDataReader();

    private sealed class Parameter : DbParameter
    {
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = string.Empty;
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = string.Empty;
        public override bool SourceColumnNullMapping { get; set; }
        public override object? Value { get; set; }
        public override void ResetDbType() { }
    }

    private sealed class ParameterList : DbParameterCollection
    {
        public readonly List<DbParameter> Items = [];
        public override int Count => Items.Count;
        public override object SyncRoot => Items;
        public override int Add(object value) { Items.Add((DbParameter)value); return Items.Count - 1; }
        public override void AddRange(Array values) { foreach (var v in values) Add(v); }
        public override void Clear() => Items.Clear();
        public override bool Contains(object value) => Items.Contains((DbParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => Items.GetEnumerator();
        public override int IndexOf(object value) => Items.IndexOf((DbParameter)value);
        /// <summary>
        /// Returns -1 when no parameter has the name, which Contains(string) turns into false.
        /// </summary>
        public override int IndexOf(string parameterName) => Items.FindIndex(p => p.ParameterName == parameterName);
        public override void Insert(int index, object value) => Items.Insert(index, (DbParameter)value);
        public override void Remove(object value) => Items.Remove((DbParameter)value);
        public override void RemoveAt(int index) => Items.RemoveAt(index);
        /// <summary>
        /// With an unknown name IndexOf gives -1 and List.RemoveAt throws
        /// ArgumentOutOfRangeException; the by-name get and set below behave the same way.
        /// </summary>
        public override void RemoveAt(string parameterName) => Items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => Items[index];
        protected override DbParameter GetParameter(string parameterName) => Items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => Items[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => Items[IndexOf(parameterName)] = value;
    }
}
