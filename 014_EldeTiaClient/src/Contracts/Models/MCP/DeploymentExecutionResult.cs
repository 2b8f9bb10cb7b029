using EldeTia.Foundation.Database;

namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Strongly-typed return value for deployment execution tool,
/// describing per-deployment outcomes and the commit/execution modes used.
/// </summary>
public record DeploymentExecutionResult
{
    /// <summary>
    /// These record the modes actually applied, which may differ from those requested.
    /// </summary>
    public CommitMode CommitModeUsed { get; init; }

    public ExecutionType ExecutionTypeUsed { get; init; }

    public bool Success { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Only meaningful when Success is false; null otherwise or when no statement is identified.
    /// </summary>
    public string? FailingSqlStatement { get; init; }

    public required string ConnectionName { get; init; }

    /// <summary>
    /// Counts are per run; ScriptsFailed above zero implies Success is false.
    /// </summary>
    public int ScriptsExecuted { get; init; }

    public int ScriptsFailed { get; init; }
}
