namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// One path at one commit, as git log reports it. ChangeType, ChangeKind, Kind and
/// VersionControlChangeKind are the names callers use for the same change.
/// </summary>
public class VcsItem
{
    public VcsItem()
    {
    }

    public VcsItem(string path, VersionControlChangeKind changeKind)
    {
        Path = path;
        ChangeKind = changeKind;
    }

    public VcsItem(string Revision, string? FullPath, bool IsDirectory, VersionControlChangeKind ChangeKind, string? RevisionId, string? OlderVersionId,
        string? Author, string? Committer, DateTime ModificationTime, string? Message, object? DeploymentItem)
    {
        this.Revision = Revision;
        this.FullPath = FullPath;
        this.IsDirectory = IsDirectory;
        this.ChangeKind = ChangeKind;
        this.RevisionId = RevisionId;
        this.OlderVersionId = OlderVersionId;
        this.Author = Author;
        this.Committer = Committer;
        this.ModificationTime = ModificationTime;
        this.Message = Message;
        this.DeploymentItem = DeploymentItem;
    }

    public string Path { get; set; } = string.Empty;
    public string FileName { get => Path; set => Path = value; }
    public string FilePath => Path;
    public string CommitId { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string CommitShortId { get; set; } = string.Empty;
    public string? SourceCommit { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Comments { get; set; } = string.Empty;
    public DateTime CheckinDateTime { get; set; }

    public VersionControlChangeKind ChangeKind { get; set; }
    public VersionControlChangeKind ChangeType { get => ChangeKind; set => ChangeKind = value; }
    public VersionControlChangeKind Kind { get => ChangeKind; set => ChangeKind = value; }
    public VersionControlChangeKind VersionControlChangeKind { get => ChangeKind; set => ChangeKind = value; }

    public string? TreeType { get; set; }
    public bool IsDirectory { get; set; }
    public bool IsFile { get; set; }
    public int FileCount { get; set; }
    public long ContentLength { get; set; }
    public int LineCount { get; set; }
    public bool Delete { get; set; }

    public string? Revision { get; set; }
    public string? FullPath { get; set; }
    public string? RevisionId { get; set; }
    public string? OlderVersionId { get; set; }
    public string? Author { get; set; }
    public string? Committer { get; set; }
    public DateTime ModificationTime { get; set; }
    public string? Message { get; set; }
    public object? DeploymentItem { get; set; }

    public override string ToString() => $"{Path} {CommitShortId}";
}
