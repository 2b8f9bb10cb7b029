using EldeTia.Common;

namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Represents the current active environment (connection and workspace information).
/// </summary>
public record EnvironmentInfo
{
    public required string ConnectionName { get; init; }
    /// <summary>
    /// Vendor is not required, so an unset value falls back to the enum's default member.
    /// </summary>
    public DatabaseVendor Vendor { get; init; }
    public required string DatabaseName { get; init; }
    public required string SchemaName { get; init; }
    public required string ConnectionSummary { get; init; }
}
