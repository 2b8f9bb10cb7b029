/*
 * Immutable outcome of a deployment file operation: Action, Mode and Source must be set at
 * construction, and every other member may be left null.
 */
using System.Collections.Generic;

namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Represents the result of a deployment find_file / update_file / add_file operation.
/// </summary>
public record DeploymentFileResult
{
    public required string Action { get; init; }
    public required string Mode { get; init; }
    public required string Source { get; init; }
    public string? Content { get; init; }
    public string? FilePath { get; init; }
    public string? AttachmentName { get; init; }
    /// <summary>
    /// Nullable, so null is distinct from a false result.
    /// </summary>
    public bool? Exists { get; init; }
    public string? VcsType { get; init; }
    public string? WorkingBranch { get; init; }
    public IReadOnlyList<DeploymentItemInfo>? Items { get; init; }
}
