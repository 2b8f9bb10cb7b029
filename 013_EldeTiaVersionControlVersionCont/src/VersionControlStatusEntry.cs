namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// One changed path: git's two-letter status split into its staged and unstaged sides.
/// </summary>
public class VersionControlStatusEntry(string filePath)
{
    public string FilePath { get; set; } = filePath;
    public VersionControlFileStatus FileStatus { get; set; }
    public VersionControlFileStatus StagedFileStatus { get; set; }
    public VersionControlChangeKind ChangeKind { get; set; }
    public bool IsStaged { get; set; }
    public bool IsUnStaged { get; set; }

    public override string ToString() => FilePath;
}
