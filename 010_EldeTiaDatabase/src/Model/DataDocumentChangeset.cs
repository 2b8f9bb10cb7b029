/*
 * Carries a work item, a base kind that defaults to the document constant among the three declared
 * kinds, and an optional base version and capture time.
 */
namespace EldeTia.Database.Model;

public sealed class DataDocumentChangeset
{
    public const string DocumentBase = "document";

    public const string BranchBase = "branch";

    public const string DatabaseBase = "database";

    public string WorkItem { get; set; } = string.Empty;

    public string BaseKind { get; set; } = DocumentBase;

    public string? BaseVersion { get; set; }

    public DateTimeOffset? Captured { get; set; }
}
