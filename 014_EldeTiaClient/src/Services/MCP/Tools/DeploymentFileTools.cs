/*
 * Reads, writes and summarises the deployment XML for a task, stored either as a file in the
 * workspace or as an attachment on the task in the connected tracker. Every public entry point
 * first resolves the task ID, falling back to the workspace's active task. It then branches on the
 * DeploymentFileStorage setting: workspace mode works through the path returned by the workflow
 * settings service, and attachment mode through the current activity session. Describe reuses the
 * get path and parses the loaded XML into a summary. Set is the only operation here that checks
 * write permission.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// MCP tools for reading and writing deployment files stored as task attachments.
/// </summary>
[McpServerToolType]
public sealed class DeploymentFileTools
{
    /// <summary>The fixed filename used when storing deployment files as work item attachments.</summary>
    internal const string DEPLOYMENT_ATTACHMENT_NAME = "deployment.xml";

    /// <summary>
    /// Passed as the attachment comment on writes; reads locate the attachment by
    /// DEPLOYMENT_ATTACHMENT_NAME alone.
    /// </summary>
    private const string DEPLOYMENT_ATTACHMENT_COMMENT = "EldeTia Deployment File";

    private readonly IActivityService _activityService;
    private readonly IWorkflowSettingsService _workflowSettingsService;
    private readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;
    private readonly IActiveTaskService _activeTaskService;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Initialises a new instance of the <see cref="DeploymentFileTools"/> class.
    /// </summary>
    /// <param name="activityService">Service providing the active Jira or Azure DevOps session.</param>
    /// <param name="workflowSettingsService">Workspace workflow settings (controls attachment vs. workspace storage and path template).</param>
    /// <param name="workspaceUserSettingsService">User settings (controls whether write operations are permitted).</param>
    /// <param name="activeTaskService">Workspace-scoped active task service — supplies the default task ID via the current branch and auto-detection.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="activityService"/>, <paramref name="workflowSettingsService"/>, <paramref name="workspaceUserSettingsService"/>, or <paramref name="activeTaskService"/> is <see langword="null"/>.</exception>
    public DeploymentFileTools(
        IActivityService activityService,
        IWorkflowSettingsService workflowSettingsService,
        IWorkspaceUserSettingsService workspaceUserSettingsService,
        IActiveTaskService activeTaskService)
    {
        ArgumentNullException.ThrowIfNull(activityService);
        ArgumentNullException.ThrowIfNull(workflowSettingsService);
        ArgumentNullException.ThrowIfNull(workspaceUserSettingsService);
        ArgumentNullException.ThrowIfNull(activeTaskService);
        _activityService = activityService;
        _workflowSettingsService = workflowSettingsService;
        _workspaceUserSettingsService = workspaceUserSettingsService;
        _activeTaskService = activeTaskService;
    }

    /// <summary>
    /// Makes no tracker call. In attachment mode Exists stays null because the attachment is never
    /// queried, and a missing session produces a descriptive Source instead of an error. In
    /// workspace mode the only I/O is a File.Exists check.
    /// </summary>
    [McpServerTool(Name = "get_deployment_file_storage_info", ReadOnly = true)]
    [Description("Returns where the deployment file for a given task is stored — either as a task attachment or as a file in the workspace folder. Use this to explain the file's origin before reading or writing it. The 'exists' field is only populated for workspace storage. If 'taskId' is omitted, the workspace's current active task is used (resolved from the current branch's stored association or auto-detected from its name).")]
    public DeploymentFileInfo GetStorageInfo(
        [Description("Task identifier (e.g. a Jira issue key like 'PROJ-123' or an Azure DevOps work item ID). Optional — defaults to the workspace's current active task.")]
        string? taskId = null)
    {
        // The task ID is resolved before the mode check, so a missing task ID throws even in
        // attachment mode when no tracker is connected.
        var resolvedTaskId = ResolveTaskId(taskId);
        if (_workflowSettingsService.Settings.DeploymentFileStorage == DeploymentStorageMode.Workspace)
        {
            var path = ResolveWorkspacePath(resolvedTaskId);
            return new DeploymentFileInfo
            {
                Mode = "Workspace",
                Source = path,
                FilePath = path,
                Exists = File.Exists(path)
            };
        }

        var session = _activityService.ActivitySession;
        var source = session != null
            ? $"{session.TaskTrackingLabel} {resolvedTaskId} attachment '{DEPLOYMENT_ATTACHMENT_NAME}'"
            : "task attachment 'deployment.xml' (no task tracker connected)";

        return new DeploymentFileInfo
        {
            Mode = "Attachment",
            Source = source,
            AttachmentName = DEPLOYMENT_ATTACHMENT_NAME,
            Exists = null
        };
    }

    /// <summary>
    /// The task ID is resolved before the action is validated, so a call with a bad action and no
    /// active task reports the task error. The action is trimmed and matched ignoring case; a null
    /// action reaches the default arm and throws.
    /// </summary>
    [McpServerTool(Name = "manage_deployment_file")]
    [Description("Reads, writes, or summarises the deployment file for a given task. Routes automatically between task-attachment storage and workspace-file storage based on workspace configuration. action='get' returns the raw XML in Content. action='set' writes xmlContent (creating parent directories as needed) and returns location info; requires write operations enabled. action='describe' returns a structured summary (VcsType, WorkingBranch, Items) — use this when you only need to reason about what the deployment contains rather than the raw XML. If 'taskId' is omitted, the workspace's current active task is used (resolved from the current branch's stored association or auto-detected from its name). Throws when omitted and no current task is set.")]
    public async Task<DeploymentFileResult> ManageDeploymentFile(
        [Description("Action to perform: 'get', 'set', or 'describe'.")] string action,
        [Description("Task identifier (e.g. a Jira issue key like 'PROJ-123' or an Azure DevOps work item ID). Optional — defaults to the workspace's current active task.")]
        string? taskId = null,
        [Description("Deployment file XML content (required for action='set'). Use the same format produced by EldeTia's Release Workflow.")]
        string? xmlContent = null,
        CancellationToken cancellationToken = default)
    {
        var resolvedTaskId = ResolveTaskId(taskId);
        var normalisedAction = action?.Trim().ToLowerInvariant();
        return normalisedAction switch
        {
            "get" => await GetDeploymentFileCore(resolvedTaskId, cancellationToken),
            "set" => await SetDeploymentFileCore(resolvedTaskId, xmlContent, cancellationToken),
            "describe" => await DescribeDeploymentFileCore(resolvedTaskId, cancellationToken),
            _ => throw new McpException($"Invalid action '{action}'. Expected 'get', 'set', or 'describe'.")
        };
    }

    /// <summary>
    /// Returns the supplied task ID, or falls back to <see cref="IActiveTaskService.CurrentTaskId"/>
    /// (which already covers both explicit branch associations and auto-detection by name).
    /// Throws when neither yields a value.
    /// </summary>
    private string ResolveTaskId(string? explicitTaskId)
    {
        // An explicit value wins and is trimmed, so ' PROJ-123 ' becomes 'PROJ-123'. A
        // whitespace-only value counts as omitted.
        if (!string.IsNullOrWhiteSpace(explicitTaskId))
        {
            return explicitTaskId.Trim();
        }

        var current = _activeTaskService.CurrentTaskId;
        if (!string.IsNullOrWhiteSpace(current))
        {
            // The active task's ID is returned as the service gives it, without trimming.
            return current!;
        }

        throw new McpException("No task ID was provided and no active task is set for the current branch. Pass 'taskId' explicitly, or have the user set a task via the status bar.");
    }

    /// <summary>
    /// Shared by the get action and by describe. It either throws or returns Content, which is
    /// non-null in workspace mode and non-empty in attachment mode; DescribeDeploymentFileCore
    /// relies on this when it dereferences Content.
    /// </summary>
    internal async Task<DeploymentFileResult> GetDeploymentFileCore(string taskId, CancellationToken cancellationToken)
    {
        if (_workflowSettingsService.Settings.DeploymentFileStorage == DeploymentStorageMode.Workspace)
        {
            var path = ResolveWorkspacePath(taskId);
            // A missing file is an error here, whereas GetStorageInfo only reports Exists=false.
            if (!File.Exists(path))
            {
                throw new McpException($"No deployment file found at workspace path '{path}'.");
            }

            var content = await File.ReadAllTextAsync(path, cancellationToken);
            return new DeploymentFileResult
            {
                Action = "get",
                Mode = "Workspace",
                Source = path,
                Content = content
            };
        }

        var session = RequireActivitySession();
        var attachmentContent = await session.GetWorkItemAttachmentContent(taskId, DEPLOYMENT_ATTACHMENT_NAME);
        // Null and empty attachment content are both treated as no deployment file.
        if (string.IsNullOrEmpty(attachmentContent))
        {
            throw new McpException(
                $"No deployment file attached to {session.TaskTrackingLabel} '{taskId}' " +
                $"(looked for attachment '{DEPLOYMENT_ATTACHMENT_NAME}').");
        }

        return new DeploymentFileResult
        {
            Action = "get",
            Mode = "Attachment",
            Source = $"{session.TaskTrackingLabel} {taskId} attachment '{DEPLOYMENT_ATTACHMENT_NAME}'",
            Content = attachmentContent
        };
    }

    private async Task<DeploymentFileResult> SetDeploymentFileCore(string taskId, string? xmlContent, CancellationToken cancellationToken)
    {
        // Content is checked before write permission, so an empty payload is rejected even when
        // writes are disabled.
        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            throw new McpException("Action 'set' requires 'xmlContent'.");
        }

        WriteOperationGuard.RequireWriteAccess(_workspaceUserSettingsService, MCPToolCategory.Deployment);

        if (_workflowSettingsService.Settings.DeploymentFileStorage == DeploymentStorageMode.Workspace)
        {
            var path = ResolveWorkspacePath(taskId);
            var directory = Path.GetDirectoryName(path);
            // Parent folders from the resolved path are created on demand. A bare filename has no
            // directory part and skips this step.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // WriteAllTextAsync replaces any existing file content in full.
            await File.WriteAllTextAsync(path, xmlContent, cancellationToken);
            return new DeploymentFileResult
            {
                Action = "set",
                Mode = "Workspace",
                Source = path,
                FilePath = path,
                Exists = true
            };
        }

        var session = RequireActivitySession();
        // Every task's deployment file is written under the same fixed attachment name that
        // GetDeploymentFileCore reads.
        await session
            .SetWorkItemAttachmentContent(
                taskId,
                DEPLOYMENT_ATTACHMENT_NAME,
                xmlContent,
                DEPLOYMENT_ATTACHMENT_COMMENT);
        // Exists is reported true after the write completes, in both modes, without re-checking
        // storage.
        return new DeploymentFileResult
        {
            Action = "set",
            Mode = "Attachment",
            Source = $"{session.TaskTrackingLabel} {taskId} attachment '{DEPLOYMENT_ATTACHMENT_NAME}'",
            AttachmentName = DEPLOYMENT_ATTACHMENT_NAME,
            Exists = true
        };
    }

    private async Task<DeploymentFileResult> DescribeDeploymentFileCore(string taskId, CancellationToken cancellationToken)
    {
        var loaded = await GetDeploymentFileCore(taskId, cancellationToken);

        EldeTia.Foundation.Deployment.Model.DeployFile parsed;
        // Any parse exception is rethrown as an McpException carrying only the original message,
        // so the client receives a tool error.
        try
        {
            parsed = EldeTia.Foundation.Deployment.Model.DeployFileLoader.DeserializeFromXmlString(loaded.Content!);
        }
        catch (Exception ex)
        {
            throw new McpException($"Failed to parse deployment file XML: {ex.Message}");
        }

        // Mode and Source are copied from the load so the summary says where the XML came from;
        // the raw Content is not included.
        return new DeploymentFileResult
        {
            Action = "describe",
            Mode = loaded.Mode,
            Source = loaded.Source,
            VcsType = parsed.VcsType,
            WorkingBranch = parsed.WorkingBranch,
            Items = parsed.DeploymentItems.ConvertAll(MapDeploymentItem)
        };
    }

    /// <summary>
    /// DateTime.MinValue marks an item without a check-in time and becomes null, so clients see a
    /// missing value rather than the year 0001.
    /// </summary>
    internal static DeploymentItemInfo MapDeploymentItem(EldeTia.Foundation.Deployment.Model.DeploymentItem item) => new()
    {
        Path = item.Path,
        Version = item.Version,
        Baseline = item.Baseline,
        Template = item.Template,
        Variables = item.Variables,
        CheckinDateTime = item.CheckinDateTime == DateTime.MinValue ? null : item.CheckinDateTime,
        Triggered = item.Triggered
    };

    private string ResolveWorkspacePath(string taskId)
    {
        // An InvalidOperationException from path resolution is rethrown as an McpException so its
        // message reaches the client; other exceptions pass through unchanged.
        try
        {
            return _workflowSettingsService.ResolveDeploymentFilePath(taskId);
        }
        catch (InvalidOperationException ex)
        {
            throw new McpException(ex.Message);
        }
    }

    private IActivitySession RequireActivitySession()
    {
        // Only reached in attachment mode. A null session means no tracker is connected and is
        // reported as a tool error telling the user what to connect.
        var session = _activityService.ActivitySession;
        if (session == null)
        {
            throw new McpException(
                "Deployment file storage is set to 'Attachment' but no task tracker is connected. " +
                "Ask the user to connect Jira or Azure DevOps in EldeTia.");
        }

        return session;
    }
}
