using System;

namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Public, stable representation of a historical deployment record (returned by MCP tools).
/// </summary>
public record DeploymentHistoryInfo
{
    public int Id { get; init; }
    public required string WorkItem { get; init; }
    public int Version { get; init; }
    public required string Artifact { get; init; }
    /// <summary>
    /// Times are null when a deployment has not started or finished.
    /// </summary>
    public DateTime? StartTime { get; init; }
    public DateTime? EndTime { get; init; }
    public string? LogOutput { get; init; }
    /// <summary>
    /// Status is a single-character code; null when none was recorded.
    /// </summary>
    public char? Status { get; init; }
    /// <summary>
    /// Id of a related reversal deployment, null when none exists.
    /// </summary>
    public int? ReversalId { get; init; }
}
