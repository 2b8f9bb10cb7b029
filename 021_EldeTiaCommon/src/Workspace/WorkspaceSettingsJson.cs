namespace EldeTia.Common.Workspace;

/// <summary>
/// Settings of workspace.json outside the workspace configuration.
/// </summary>
public class WorkspaceSettingsJson
{
    /// <summary>
    /// Tables the MCP tools treat as metadata.
    /// </summary>
    public List<string>? MetadataTables { get; set; }
}
