/*
 * Immutable records for tracked-task users, templates and their XML content, and workspace branch
 * and commit status. Init-only properties fix values at creation, and required members must be set
 * in each object initializer.
 */
namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Fields default to empty strings rather than null, so readers need no null checks.
/// </summary>
public record TrackedTaskUser
{
	public string AccountId { get; init; } = string.Empty;
	public string DisplayName { get; init; } = string.Empty;
	public string EmailAddress { get; init; } = string.Empty;
}

public record TemplateMetadata
{
	public string? ComponentId { get; init; }
	public required string Name { get; init; }
	public string? Category { get; init; }
	public required string Type { get; init; }
	public required string FilePath { get; init; }
	public required string FileName { get; init; }
	/// <summary>
	/// Version defaults to 0 and IsValid to false when the initializer leaves them unset.
	/// </summary>
	public int Version { get; init; }
	public bool IsValid { get; init; }
	public DateTime? LastModifiedUtc { get; init; }
}

public record TemplateContent
{
	public required TemplateMetadata Metadata { get; init; }
	public required string XmlContent { get; init; }
}

public record WorkspaceStatusInfo
{
	public required string CurrentBranch { get; init; }
	/// <summary>
	/// This count is set independently; nothing here derives it from ModifiedFiles.Count.
	/// </summary>
	public int UncommittedChanges { get; init; }
	public bool HasRemote { get; init; }
	public int AheadBy { get; init; }
	public int BehindBy { get; init; }
	public required List<string> ModifiedFiles { get; init; }
}

public record FileHistoryInfo
{
	public required string FilePath { get; init; }
	public required List<CommitInfo> Commits { get; init; }
}

public record CommitInfo
{
	public required string CommitId { get; init; }
	public required string ShortCommitId { get; init; }
	public required string Author { get; init; }
	public DateTime Date { get; init; }
	public required string Message { get; init; }
}
