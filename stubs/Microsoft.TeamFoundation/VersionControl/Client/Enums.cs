// Stands in for the enums of Microsoft.TeamFoundation.VersionControl.Client (TFS client library) that 015 uses.
namespace Microsoft.TeamFoundation.VersionControl.Client;

[Flags]
public enum ChangeType
{
    None = 0,
    Add = 1,
    Edit = 2,
    Delete = 4,
    Rename = 8,
    Branch = 16,
    Merge = 32,
    Lock = 64,
    Undelete = 128
}

public enum LockLevel
{
    None
}

/// <summary>
/// Lacks OneLevel, which the library's RecursionType has between None and Full.
/// </summary>
public enum RecursionType
{
    None,
    Full
}

[Flags]
public enum GetOptions
{
    None = 0,
    GetAll = 1,
    Overwrite = 2
}

public enum Resolution
{
    None,
    AcceptYours,
    AcceptTheirs
}

public enum ConflictType
{
    Get,
    Checkin
}

public enum LabelChildOption
{
    Replace
}
