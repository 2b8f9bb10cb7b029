using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;

namespace EldeTia.Client.Services.Interfaces;

public interface IScriptExecutionService
{
    /// <summary>
    ///   Executes a SQL script with the specified commit mode.
    /// </summary>
    Task<ScriptExecutionResult> ExecuteScriptAsync(
        string scriptContent,
        IDatabaseSession session,
        CommitMode commitMode,
        CancellationToken cancellationToken,
        string context = "Script Execution");

    /// <summary>
    ///   Executes multiple scripts with the specified commit mode.
    /// </summary>
    Task<ScriptBatchResult> ExecuteBatchAsync(
        IReadOnlyList<ScriptBatchItem> scripts,
        IDatabaseSession session,
        CommitMode commitMode,
        CancellationToken cancellationToken);
}
