using EldeTia.Client.Contracts.Models.MCP;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace EldeTia.Client.Services.Interfaces;

/// <summary>
/// Result of a script execution operation
/// </summary>
public sealed record ScriptBatchResult
{
    /// <summary>Whether the operation succeeded</summary>
    public required bool Success { get; init; }

    /// <summary>Log of the operation</summary>
    public required List<ExecutionLogEntry> Logs { get; init; }

    /// <summary>Item by item results from script execution</summary>
    public required IReadOnlyList<ScriptBatchItemResult> Items { get; init; }

    /// <summary>Error message if operation failed</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Optional summary text; it may be null even when Success is true.
    /// </summary>
    public string? DataSummary { get; init; }
}
