namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// The newest version of a path in which the file still exists.
/// </summary>
public class PathLatestInfo(string path, string latestNonDeletedVersion, DateTime latestNonDeletedDate)
{
    public string Path { get; } = path;
    public string LatestNonDeletedVersion { get; } = latestNonDeletedVersion;
    public DateTime LatestNonDeletedDate { get; } = latestNonDeletedDate;

    /// <summary>
    /// The later version that deleted the path; null while the path exists.
    /// </summary>
    public string? DeletedAtVersion { get; init; }
}
