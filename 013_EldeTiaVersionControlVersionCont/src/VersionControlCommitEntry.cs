using EldeTia.Foundation;

namespace EldeTia.VersionControl.VersionControl;

public class VersionControlCommitEntry(string commitId, VersionControlSystem versionControlSystem)
{
    public string CommitId { get; } = commitId;
    public VersionControlSystem VersionControlSystem { get; } = versionControlSystem;
    public string ShortCommitId => CommitId.Length > 7 && VersionControlSystem == VersionControlSystem.Git ? CommitId[..7] : CommitId;
    public string? Author { get; set; }
    public string? ShortMessage { get; set; }
    public string? Message { get; set; }
    public DateTime CommitTime { get; set; }
    public DateTime Date => CommitTime;
    public int FileCount { get; set; }
    public string? TaskId { get; set; }

    public override string ToString() => $"{ShortCommitId} {ShortMessage}";
}
