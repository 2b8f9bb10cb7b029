using System;

namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Entry for script execution logs
/// </summary>
public record ExecutionLogEntry
{
    /// <summary>
    /// Timestamp, Level and Message are all required, so no entry can be built without them.
    /// </summary>
    public required DateTime Timestamp { get; init; }

    public required string Level { get; init; }

    public required string Message { get; init; }
}
