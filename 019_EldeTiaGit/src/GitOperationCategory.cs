namespace EldeTia.Git;

/// <summary>
/// Kind of git call; picks its timeout and whether it takes the read or the write side of the gate.
/// </summary>
public enum GitOperationCategory
{
    QuickRead,
    StandardRead,
    StreamingRead,
    Network,
    StandardWrite
}
