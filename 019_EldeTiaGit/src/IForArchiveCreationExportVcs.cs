namespace EldeTia.Git;

/// <summary>
/// Marks what GitForWindows offers; callers use the class itself.
/// </summary>
public interface IForArchiveCreationExportVcs
{
}
