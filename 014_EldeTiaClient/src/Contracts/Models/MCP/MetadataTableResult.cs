/*
 * Carries the outcome of one metadata table request as a record whose only required member is
 * Action, while each collection, the count and the error list stay nullable and may be left unset.
 */
using System.Collections.Generic;

namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Strongly-typed result for metadata table tool (generic projection).
/// </summary>
public record MetadataTableResult
{
    public required string Action { get; init; }

    public List<string>? Tables { get; init; }
    public List<Dictionary<string, object>>? Columns { get; init; }
    public List<Dictionary<string, object>>? Rows { get; init; }
    public long? Count { get; init; }
    /// <summary>
    /// Each string key maps to a list of dictionaries of the same type as Rows.
    /// </summary>
    public Dictionary<string, List<Dictionary<string, object>>>? Matches { get; init; }

    public List<MetadataTableIssue>? Errors { get; init; }
    public bool Truncated { get; init; }
}
