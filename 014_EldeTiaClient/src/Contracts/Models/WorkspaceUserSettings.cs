namespace EldeTia.Client.Contracts.Models;

/// <summary>
/// Represents the per-user settings of a workspace.
/// These settings are user-specific (not shared with team members).
/// </summary>
public class WorkspaceUserSettings
{
    /// <summary>
    /// Gets or sets the auto-connect settings for DataCaptures and TestAccounts
    /// directories. This value is never null. Each sub-property contains the
    /// connection URL and enabled flag for its directory type.
    /// </summary>
    public AutoConnectSettings AutoConnect { get; set; } = new AutoConnectSettings();

    /// <summary>
    /// Gets or sets the metadata table names selected by the user.
    /// </summary>
    public List<string> MetadataTables { get; set; } = new List<string>();

    /// <summary>
    /// Gets or sets the per-workspace MCP server settings.
    /// </summary>
    public WorkspaceMcpSettings Mcp { get; set; } = new WorkspaceMcpSettings();
}

/// <summary>
/// Per-workspace MCP server settings.
/// </summary>
public class WorkspaceMcpSettings
{
    /// <summary>
    /// These per-workspace values are held separately from the app-wide MCPPreferences and use the
    /// same defaults: port 3000 with write operations enabled.
    /// </summary>
    public bool AutoStart { get; set; }

    public int Port { get; set; } = 3000;

    public bool EnableWriteOperations { get; set; } = true;

    /// <summary>
    /// Initialized so Categories is never null after construction or when the JSON omits it.
    /// </summary>
    public McpCategoriesSettings Categories { get; set; } = new McpCategoriesSettings();
}
