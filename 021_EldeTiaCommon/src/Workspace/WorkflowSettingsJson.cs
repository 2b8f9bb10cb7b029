/*
 * Plain settings object for the release workflow section. Each property starts with a default, so
 * a section that omits a value still yields that default when read.
 */
namespace EldeTia.Common.Workspace;

/// <summary>
/// Release workflow settings of workspace.json.
/// </summary>
public class WorkflowSettingsJson
{
    public string DeploymentFileStorage { get; set; } = "Attachment";
    public string WorkspaceFolderPattern { get; set; } = "/releases/{TaskId}/{TaskId}.xml";
    public string LabelFormat { get; set; } = string.Empty;
    public string PipelineName { get; set; } = string.Empty;
    public string PipelineBranch { get; set; } = string.Empty;
}
