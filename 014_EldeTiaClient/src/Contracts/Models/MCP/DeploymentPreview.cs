/*
 * Declares record types carrying deployment preview data: reversal scripts, per-table change
 * counts, file descriptions and contents, and file summaries listing versioned items.
 */
namespace EldeTia.Client.Contracts.Models.MCP;

public record ReversalScriptInfo
{
    public int Id { get; init; }
    public int Sequence { get; init; }
    public required string Category { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Nullable, so an instance can be built without script text, while Category and Name are
    /// required in every object initializer.
    /// </summary>
    public string? Script { get; init; }
}

public record DeploymentSummaryInfo
{
    public int Id { get; init; }
    public required string TableName { get; init; }
    public int Inserted { get; init; }
    public int Updated { get; init; }
    public int Deleted { get; init; }
}

public record DeploymentFileInfo
{
    public required string Mode { get; init; }
    public required string Source { get; init; }
    public string? FilePath { get; init; }
    public string? AttachmentName { get; init; }
    /// <summary>
    /// Being a nullable bool, this has three states: true, false, or null when no value was set.
    /// </summary>
    public bool? Exists { get; init; }
}

public record DeploymentFileContent
{
    public required string Mode { get; init; }
    public required string Source { get; init; }
    public required string Content { get; init; }
}

public record DeploymentItemInfo
{
    public string? Path { get; init; }
    public string? Version { get; init; }
    public string? Baseline { get; init; }
    public string? Template { get; init; }
    public string? Variables { get; init; }
    public DateTime? CheckinDateTime { get; init; }
    public bool Triggered { get; init; }
}

public record DeploymentFileSummary
{
    public required string Mode { get; init; }
    public required string Source { get; init; }
    public string? VcsType { get; init; }
    public string? WorkingBranch { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so summaries with equal items in different
    /// list instances are not equal.
    /// </summary>
    public required IReadOnlyList<DeploymentItemInfo> Items { get; init; }
}
