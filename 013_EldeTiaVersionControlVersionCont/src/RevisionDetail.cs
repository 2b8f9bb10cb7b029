namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// The last revision that touched a path and when it was made.
/// </summary>
public class RevisionDetail(string path, string? revision, DateTime modifiedDate)
{
    public string Path { get; } = path;
    public string FilePath => Path;
    public string? Revision { get; } = revision;
    public DateTime ModifiedDate { get; } = modifiedDate;
}
