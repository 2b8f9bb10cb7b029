/*
 * Immutable record reporting a script run: a success flag, a required list of ExecutionLogEntry
 * items, and optional error and data-summary text.
 */
using System.Collections.Generic;

namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Result of script execution
/// </summary>
public record ScriptExecutionResult
{
    public bool Success { get; init; }

    public required List<ExecutionLogEntry> Logs { get; init; }

    public string? ErrorMessage { get; init; }

    public string? DataSummary { get; init; }
}
