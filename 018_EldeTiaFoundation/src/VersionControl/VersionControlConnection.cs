using EldeTia.Foundation;

namespace EldeTia.Foundation.VersionControl;

/// <summary>
/// One saved version-control connection; Id is derived from the connection string.
/// </summary>
public class VersionControlConnection
{
    public string Id { get; set; } = string.Empty;
    public VersionControlSystem VersionControlSystem { get; set; }
    public string ConnectionString { get; set; } = string.Empty;
    public DateTime LastUsed { get; set; }
    public string? PersonalAccessToken { get; set; }
    public string? TenantId { get; set; }
    public string? ClientId { get; set; }
}
