namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// One stage of a conflicted path: "base", "ours" or "theirs".
/// </summary>
public class VersionControlIndexEntry
{
    public string Id { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}
