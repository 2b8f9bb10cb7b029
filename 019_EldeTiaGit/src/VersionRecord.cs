using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git;

/// <summary>
/// One commit read from git log: sha, time, committer, short sha, subject, and the change kind of
/// each path it touched. Hash, CommitId and Id name the sha; Committer the user; Epoch and
/// CheckinDateTime the time; Comments the subject.
/// </summary>
public class VersionRecord
{
    public string? CommitSha { get; set; }
    public DateTime? CommitDateTime { get; set; }
    public string? UserName { get; set; }
    public string? CommitShortId { get; set; }
    public string? Message { get; set; }
    public Dictionary<string, VersionControlChangeKind> PathDictionary { get; } = new();

    public string Hash => CommitSha ?? string.Empty;
    public string CommitId => CommitSha ?? string.Empty;
    public string Id => CommitSha ?? string.Empty;
    public string Committer => UserName ?? string.Empty;
    public DateTime Epoch => CommitDateTime ?? DateTime.MinValue;
    public DateTime CheckinDateTime => CommitDateTime ?? DateTime.MinValue;
    public string Comments => Message ?? string.Empty;
    public string? FilePath => PathDictionary.Keys.FirstOrDefault();
    public long ContentLength { get; set; }
    public int LineCount { get; set; }
    public bool Delete { get; set; }

    public VcsItem ToVcsItem(KeyValuePair<string, VersionControlChangeKind> path) => new(path.Key, path.Value)
    {
        CommitId = CommitId,
        Id = Id,
        CommitShortId = CommitShortId ?? string.Empty,
        UserName = Committer,
        Comments = Comments,
        CheckinDateTime = CheckinDateTime,
        SourceCommit = CommitSha,
        IsFile = true,
        FileCount = PathDictionary.Count
    };
}
