namespace EldeTia.VersionControl.VersionControl;

public class VersionControlConflict
{
    public VersionControlIndexEntry? AncestorIndexEntry { get; set; }
    public VersionControlIndexEntry? OursIndexEntry { get; set; }
    public VersionControlIndexEntry? TheirsIndexEntry { get; set; }

    public string FilePath => OursIndexEntry?.Path ?? TheirsIndexEntry?.Path ?? AncestorIndexEntry?.Path ?? string.Empty;
}
