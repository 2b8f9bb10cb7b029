/*
 * Keeps an in-memory WorkflowSettings object that mirrors the Workflow section of the current
 * workspace's JSON model. Load copies from the model into Settings, and Save copies back and
 * writes the file through SaveJson, so edits to Settings are not persisted until Save runs. The
 * two resolve methods expand {TaskId} and {WorkItem} placeholders in the configured folder pattern
 * and label format, and the label also takes date and time tokens. Load and Save catch every
 * exception and only log it.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Stores workflow settings per workspace in workspace.json.
/// </summary>
internal sealed class WorkflowSettingsService : IWorkflowSettingsService
{
    private readonly IWorkspaceService _workspaceService;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public WorkflowSettings Settings { get; private set; } = new();

    public WorkflowSettingsService(IWorkspaceService workspaceService)
    {
        _workspaceService = workspaceService;
    }

    public void Load()
    {
        try
        {
            Common.Workspace.Workspace? ws = _workspaceService.Current;
            if (ws == null)
            {
                _logger.LogWarning("Cannot load workflow settings — no workspace loaded");
                Settings = new WorkflowSettings();
                return;
            }

            Common.Workspace.WorkflowSettingsJson wf = ws.JsonModel.Workflow;
            // The storage mode is stored as text and parsed ignoring case, so "workspace" and
            // "Workspace" both map; empty or unknown text falls back to
            // DeploymentStorageMode.Workspace.
            Settings = new WorkflowSettings
            {
                DeploymentFileStorage = Enum.TryParse(wf.DeploymentFileStorage, true, out DeploymentStorageMode mode)
                    ? mode
                    : DeploymentStorageMode.Workspace,
                WorkspaceFolderPattern = wf.WorkspaceFolderPattern,
                LabelFormat = wf.LabelFormat,
                PipelineName = wf.PipelineName,
                PipelineBranch = wf.PipelineBranch
            };
            _logger.LogInformation("Loaded workflow settings from workspace.json: LabelFormat='{LabelFormat}'",
                Settings.LabelFormat);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load workflow settings");
            // Replaces Settings with defaults so that a failed load does not keep values from an
            // earlier workspace.
            Settings = new WorkflowSettings();
        }
    }

    public void Save()
    {
        try
        {
            Common.Workspace.Workspace? ws = _workspaceService.Current;
            if (ws == null)
            {
                _logger.LogWarning("Cannot save workflow settings — no workspace loaded");
                return;
            }

            // ToString writes the enum name, which is the form Load's Enum.TryParse reads back.
            ws.JsonModel.Workflow.DeploymentFileStorage = Settings.DeploymentFileStorage.ToString();
            ws.JsonModel.Workflow.WorkspaceFolderPattern = Settings.WorkspaceFolderPattern;
            ws.JsonModel.Workflow.LabelFormat = Settings.LabelFormat;
            ws.JsonModel.Workflow.PipelineName = Settings.PipelineName;
            ws.JsonModel.Workflow.PipelineBranch = Settings.PipelineBranch;
            // The model fields are already updated before the write, so if SaveJson throws, the
            // in-memory model keeps the new values while the file does not.
            ws.SaveJson();
            _logger.LogInformation("Saved workflow settings to workspace.json: LabelFormat='{LabelFormat}'",
                Settings.LabelFormat);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save workflow settings");
        }
    }

    public string? ResolveDeploymentFilePath(string workItemId)
    {
        string pattern = Settings.WorkspaceFolderPattern;
        if (string.IsNullOrWhiteSpace(pattern))
        {
            // Unlike ResolveLabel, a missing pattern throws instead of returning null, so callers
            // must handle InvalidOperationException.
            throw new InvalidOperationException("No workspace folder pattern configured");
        }

        // Both tokens take the same id and match ignoring case, e.g. "/tasks/{taskid}" with "42"
        // gives "/tasks/42".
        string resolvedFolder = pattern
            .Replace("{TaskId}", workItemId, StringComparison.OrdinalIgnoreCase)
            .Replace("{WorkItem}", workItemId, StringComparison.OrdinalIgnoreCase);

        Common.Workspace.Workspace? ws = _workspaceService.Current;
        if (ws?.ProjectDirectory != null)
        {
            // Leading slashes are trimmed so Path.Combine does not treat the pattern as rooted and
            // drop the project directory, and backslashes become forward slashes: project "C:\p"
            // with "/tasks/42" gives "C:/p/tasks/42". Without a project directory, the relative
            // folder is returned as is.
            resolvedFolder = Path.Combine(ws.ProjectDirectory.FullName, resolvedFolder.TrimStart('/')).Replace("\\", "/");
        }

        return resolvedFolder;
    }

    public string? ResolveLabel(string workItemId)
    {
        string format = Settings.LabelFormat;
        if (string.IsNullOrWhiteSpace(format))
        {
            return null;
        }

        // Uses the local time at the moment of the call, so two calls can give different labels.
        return ResolveLabelTokens(format, workItemId, DateTime.Now);
    }

    internal static string ResolveLabelTokens(string format, string taskId, DateTime dateTime)
    {
        // The order of steps matters: id tokens are replaced first, then {DateTime:format} with
        // any format text up to the first closing brace, then the short tokens, which match
        // case-sensitively. For example, with id 42, "L{TaskId}_{yyyy}" becomes "L42_" followed by
        // the four-digit year. The formatting follows the current culture.
        string result = format
            .Replace("{TaskId}", taskId, StringComparison.OrdinalIgnoreCase)
            .Replace("{WorkItem}", taskId, StringComparison.OrdinalIgnoreCase);

        // Replace {DateTime:FormatString} pattern
        result = Regex.Replace(result, @"\{DateTime:([^}]+)\}",
            match => dateTime.ToString(match.Groups[1].Value),
            RegexOptions.IgnoreCase);

        // Replace common date/time tokens
        result = result
            .Replace("{yyyy}", dateTime.ToString("yyyy"))
            .Replace("{MM}", dateTime.ToString("MM"))
            .Replace("{dd}", dateTime.ToString("dd"))
            .Replace("{HH}", dateTime.ToString("HH"))
            .Replace("{mm}", dateTime.ToString("mm"))
            .Replace("{ss}", dateTime.ToString("ss"));

        return result;
    }
}
