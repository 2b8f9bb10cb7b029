using System.Collections.Generic;

namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Strongly-typed result of a dependency traversal (incoming or outgoing).
/// </summary>
public record DependencyResult
{
    /// <summary>
    /// Items holds dependencies in this direction only, incoming or outgoing.
    /// </summary>
    public required string Direction { get; init; }
    public required List<DependencyInfo> Items { get; init; }
    /// <summary>
    /// Scanned and Truncated are nullable so a traversal can leave them unreported.
    /// </summary>
    public int? Scanned { get; init; }
    public bool? Truncated { get; init; }
}
