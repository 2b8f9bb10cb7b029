namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// Outcome of a merge: the commit it made (null when it stopped on conflicts) and whether it did.
/// </summary>
public class VersionControlMergeResult(string? commitId, bool hasConflict)
{
    public string? CommitId { get; } = commitId;
    public bool HasConflict { get; } = hasConflict;
}
