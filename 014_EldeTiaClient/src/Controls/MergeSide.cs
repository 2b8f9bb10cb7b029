/*
 * Which side of a merge to take: ours or theirs.
 */
namespace EldeTia.Client.Controls;

public enum MergeSide
{
    Ours,
    Theirs
}
