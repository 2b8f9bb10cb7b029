using System.Text.Json.Serialization;

namespace EldeTia.Client.Contracts.Models;

/// <summary>
/// Represents the workflow settings stored in the .dsworkspace settings file.
/// This class is used for serializing and deserializing the AzureWorkflow setting.
/// </summary>
public class WorkflowSettings
{
    /// <summary>
    /// How deployment files are persisted (embedded in DB vs external file).
    /// Stored as a string in JSON.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeploymentStorageMode DeploymentFileStorage { get; set; }

    /// <summary>
    /// Gets or sets the workspace folder pattern for deployment file storage.
    /// This pattern defines the folder and file structure within the workspace.
    /// Available pattern variables:
    /// - {TaskId} - Task/package identifier
    /// Example: "/releases/{TaskId}/{TaskId}.xml"
    /// </summary>
    public string WorkspaceFolderPattern { get; set; } = "/releases/{TaskId}/{TaskId}.xml";

    /// <summary>
    /// Label format for grouping packages and test executions (e.g. Pre-Release / Post-Release).
    /// Null or empty means package browser shows a flat list (chronological).
    /// </summary>
    public string LabelFormat { get; set; } = string.Empty;

    /// <summary>
    /// Azure pipeline name for CI/CD integration.
    /// Null or empty when no Azure pipeline is configured.
    /// </summary>
    public string PipelineName { get; set; } = string.Empty;

    /// <summary>
    /// Git branch name to watch for triggering Azure pipeline.
    /// Null or empty when no Azure pipeline is configured.
    /// </summary>
    public string PipelineBranch { get; set; } = string.Empty;
}
