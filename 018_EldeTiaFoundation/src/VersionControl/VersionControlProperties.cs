namespace EldeTia.Foundation.VersionControl;

/// <summary>
/// The older XML form of the saved connections (VersionControlProperties.xml), read once and converted.
/// </summary>
public class VersionControlProperties
{
    public List<VersionControlConnection> Connections { get; set; } = [];
    public string? LastUsedConnectionId { get; set; }
}
