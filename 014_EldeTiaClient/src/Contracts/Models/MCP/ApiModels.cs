using System.Collections.Generic;

namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// One match returned by reverse-dependency scan.
/// </summary>
public record ReverseDependencyInfo
{
    public required string Category { get; init; }
    public required string Name { get; init; }
    public required string RelativeFileName { get; init; }
}

/// <summary>
/// Metadata-search response: matched metadata rows per key, plus the issues met while searching.
/// </summary>
public record MetadataSearchResult
{
    /// <summary>
    /// Each key maps to its matched rows, and each row maps column names to values. Values are
    /// typed as object, so readers must check their runtime type.
    /// </summary>
    public required Dictionary<string, List<Dictionary<string, object>>> Matches { get; init; }
    public required List<MetadataTableIssue> Errors { get; init; }
}

/// <summary>
/// Reverse-dependency scan response.
/// </summary>
public record ReverseDependencyScanResult
{
    public required List<ReverseDependencyInfo> Matches { get; init; }
    public required int Scanned { get; init; }
    /// <summary>
    /// Tells whether the scan stopped before finishing, in which case Matches may be incomplete.
    /// </summary>
    public required bool Truncated { get; init; }
}

/// <summary>
/// Result of a connection action.
/// </summary>
public record ConnectionActionResult
{
    public required bool Success { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Optional; null when the action produced no connection details.
    /// </summary>
    public ConnectionInfo? Connection { get; init; }
}
