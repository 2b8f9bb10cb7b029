namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// A repository path (forward slashes) a versioned-items query is narrowed to.
/// </summary>
public class LinkItem
{
    public string? Category { get; set; }
    public string? Name { get; set; }
    public string? Path { get; set; }
}
