namespace EldeTia.Common;

/// <summary>
/// Process-wide settings that decide the form of generated content.
/// </summary>
public sealed class GlobalSettings
{
    public static GlobalSettings Instance { get; } = new();

    /// <summary>
    /// True writes "\n" line endings, false the system's.
    /// </summary>
    public bool UseUnixStyleLineEndings { get; set; }

    private GlobalSettings()
    {
    }
}
