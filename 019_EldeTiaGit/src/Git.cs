namespace EldeTia.Git;

/// <summary>
/// Names git itself fixes.
/// </summary>
internal static class Git
{
    public const string DOT_GIT = ".git";
}
