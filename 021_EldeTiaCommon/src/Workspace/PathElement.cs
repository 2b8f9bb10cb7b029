namespace EldeTia.Common.Workspace;

/// <summary>
/// A folder of the workspace with its deployment weight; a cloaked folder is left out.
/// </summary>
public class PathElement
{
    public string Path { get; set; } = string.Empty;
    public double Weight { get; set; }
    public bool IsCloaked { get; set; }
}
