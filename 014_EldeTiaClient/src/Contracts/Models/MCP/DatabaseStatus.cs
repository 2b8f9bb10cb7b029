namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Comparison status of an indexed component against a target database.
/// Computed on demand by <c>mcp_check_component_status</c>, not stored.
/// </summary>
public enum DatabaseStatus
{
    /// <summary>Status could not be determined (e.g. component has no Database connection).</summary>
    Unknown,

    /// <summary>Component exists in the database and source matches.</summary>
    InSync,

    /// <summary>Component exists in the database and source differs from the local repository.</summary>
    Modified,

    /// <summary>Component is expected to be in the database but is not present.</summary>
    Missing,

    /// <summary>Component has never been pushed to the target database.</summary>
    New
}
