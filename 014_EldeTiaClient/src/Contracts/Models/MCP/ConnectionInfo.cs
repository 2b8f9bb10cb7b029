using System;

using EldeTia.Common;

namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Summary information about a user-defined connection.
/// </summary>
public record ConnectionInfo
{
    public required string Name { get; init; }

    /// <summary>
    /// Vendor is not required and falls back to the enum's default member when unset.
    /// </summary>
    public DatabaseVendor Vendor { get; init; }

    /// <summary>
    /// SchemaName, ConnectionSummary and LastUsed are optional, so a summary needs only a name.
    /// </summary>
    public string? SchemaName { get; init; }

    /// <summary>
    /// Display-friendly connection summary (e.g., "host:port/database").
    /// </summary>
    public string? ConnectionSummary { get; init; }

    /// <summary>
    /// Last time this connection was used (if available).
    /// </summary>
    public DateTime? LastUsed { get; init; }
}
