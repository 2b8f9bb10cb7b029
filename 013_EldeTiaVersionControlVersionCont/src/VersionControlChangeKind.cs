namespace EldeTia.VersionControl.VersionControl;

public enum VersionControlChangeKind
{
    None,
    Added,
    Modified,
    Deleted,
    Renamed,
    TypeChanged,
    TypeChange,
    Unknown,
    Insert,
    Update,
    Delete,
    VcsItemChangeKindOther
}
