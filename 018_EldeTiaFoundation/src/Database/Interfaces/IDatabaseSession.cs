using System.Data;
using System.Data.Common;
using EldeTia.Common;
using EldeTia.Common.Models.Interfaces;
using Microsoft.Extensions.Logging;

namespace EldeTia.Foundation.Database.Interfaces;

/// <summary>
/// A connection to one database of one vendor, through which queries run and scripts deploy.
/// </summary>
public interface IDatabaseSession
{
    DatabaseVendor DatabaseVendor { get; }

    string ConnectionName { get; }

    string ConnectionSummary { get; }

    string SchemaName { get; }

    DbConnection GetConnection();

    DataSet ExecuteQuery(string query);

    DataSet ExecuteQuery(string query, int commandTimeoutSeconds);

    void ExecuteNonQuery(string sql);

    void TestConnection();

    Task TestConnectionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Runs the scripts in one transaction, committed only for a clean run in a commit mode. The
    /// callback runs after each script; a negative statement timeout keeps the vendor default.
    /// </summary>
    DeploymentSummary ExecuteScripts(List<IScriptItem> scripts, CommitMode commitMode, ExecutionType type,
        CancellationToken cancellationToken, Action? callback, ILogger logger, int statementTimeout = -1);

    void Close();
}
