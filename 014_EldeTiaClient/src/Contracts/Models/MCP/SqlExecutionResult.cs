/*
 * Immutable record for a SQL run, where the row list and the nested ScriptExecutionResult are
 * optional and row values may be null.
 */
using System.Collections.Generic;

namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Result of SQL execution
/// </summary>
public record SqlExecutionResult
{
    
    public required bool ReadOnly { get; init; }

    public List<Dictionary<string, object?>>? Rows { get; init; }

    public bool Truncated { get; init; }

    public ScriptExecutionResult? Execution { get; init; }
}
