namespace EldeTia.Foundation.VersionControl;

/// <summary>
/// The saved connections (VersionControlProperties.json) and which one was used last.
/// </summary>
public class VersionControlConnections
{
    public VersionControlConnections()
    {
    }

    /// <summary>
    /// Carries over the connections of the older XML settings file.
    /// </summary>
    public VersionControlConnections(VersionControlProperties properties)
    {
        Connections = [.. properties.Connections];
        LastUsedConnectionId = properties.LastUsedConnectionId;
    }

    public List<VersionControlConnection> Connections { get; set; } = [];
    public string? LastUsedConnectionId { get; set; }
}
