using EldeTia.Common;

namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Resolved database vendor and identity context for the active MCP workspace.
/// </summary>
public record DatabaseContextInfo
{
    /// <summary>
    /// Not required, so an unset Vendor takes the enum's default value.
    /// </summary>
    public DatabaseVendor Vendor { get; init; }
    public required string ConnectionName { get; init; }
    public string? ConnectionSummary { get; init; }
    /// <summary>
    /// Always present, unlike CurrentUser, which may be null.
    /// </summary>
    public required string EffectiveSchema { get; init; }
    public string? CurrentUser { get; init; }
    /// <summary>
    /// Required, though it may be empty when no schemas are accessible.
    /// </summary>
    public required List<string> AccessibleSchemas { get; init; }
}
