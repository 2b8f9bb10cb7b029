/*
 * Each section starts as a new object, so a model built in code has no null section.
 */
namespace EldeTia.Common.Workspace;

/// <summary>
/// The content of .ds/workspace.json.
/// </summary>
public class WorkspaceJsonModel
{
    public WorkspaceConfiguration Workspace { get; set; } = new();
    /// <summary>
    /// A JSON null here is replaced with a new object when a Workspace is built.
    /// </summary>
    public WorkspaceSettingsJson Settings { get; set; } = new();
    public WorkflowSettingsJson Workflow { get; set; } = new();
}
