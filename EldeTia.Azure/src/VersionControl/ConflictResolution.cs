namespace EldeTia.Azure;

/// <summary>
/// How a TFVC conflict is resolved: keep the workspace's version, take the server's, or keep the merged local text.
/// </summary>
public enum ConflictResolution
{
    AcceptYours,
    AcceptTheirs,
    Merge
}
