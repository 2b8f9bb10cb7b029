/*
 * Exposes read-only MCP tools that query metadata from whichever task tracker the current activity
 * session provides. Each call first resolves that tracker through the base class, which throws
 * when none is connected. It then checks the provider's capability flag and calls the matching
 * tracker operation. Tracker calls return FluentResults results: a failure becomes an McpException
 * carrying the first error's message, and a success is wrapped in a result object or returned as
 * is. No state is kept between calls; everything comes from the session at the time of the call.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Interfaces;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.TaskTracking;

[McpServerToolType]
public sealed class TaskTrackingMetadataTools : TaskTrackingToolHandlerBase
{
    public TaskTrackingMetadataTools(IActivityService activityService, IWorkspaceUserSettingsService workspaceUserSettingsService)
        : base(activityService, workspaceUserSettingsService)
    {
    }

    [McpServerTool(Name = "get_task_tracking_metadata", ReadOnly = true)]
    [Description("Returns metadata from the connected task tracker. Choose what to return via 'kind': 'types' lists the task types (e.g. 'Bug', 'Story', 'Task', 'Epic'); 'statuses' lists the statuses a task of the given type can hold (requires taskType); 'fields' lists the fields for a task type including custom fields with name/type/required (requires taskType); 'priorities' lists the priority levels the tracker exposes; 'projects' lists the projects accessible to the authenticated user (key, name, id); 'link_types' lists the issue link types (use before link_tasks to find valid names). For Jira, 'project' is REQUIRED for kinds 'types', 'statuses', and 'fields'. These are governed by per-project schemes and the global endpoints are deprecated. Call kind='projects' first to discover available project keys. Azure DevOps connections are bound to a single project, so 'project' is ignored there. Only the field matching 'kind' is populated in the result.")]
    public async Task<TaskTrackingMetadataResult> GetTaskTrackingMetadata(
        [Description("What to return: 'types', 'statuses', 'fields', 'priorities', 'projects', or 'link_types'.")] string kind,
        [Description("Task type - required for kind='statuses' and kind='fields'.")] string? taskType = null,
        [Description("Project key (e.g. 'DAT'). Required by Jira for kinds 'types', 'statuses', and 'fields'; ignored by Azure DevOps.")] string? project = null,
        CancellationToken cancellationToken = default)
    {
        // Resolving the tracker comes before looking at 'kind', so with no tracker connected the
        // caller gets the connection error even for an invalid kind.
        var operations = GetOperationsOrThrow();
        // Trimming and lower-casing lets " Types " match "types"; a null kind stays null, matches
        // no case and falls through to the default error.
        string normalized = kind?.Trim().ToLowerInvariant();

        switch (normalized)
        {
            case "types":
                // The capability is checked inside each case rather than once above the switch, so
                // an unknown kind yields the invalid-kind message instead of a capability error.
                RequireCapability(operations, "metadata");
                // project may be null here; whether it is needed is left to the tracker.
                var typesResult = await operations.GetTaskTypesAsync(project, cancellationToken);
                if (typesResult.IsFailed)
                {
                    // Only the first error's message is surfaced; any further errors in the result
                    // are dropped.
                    throw new McpException(typesResult.Errors[0].Message);
                }
                // Only TaskTypes is set, so the caller reads the field that matches Kind and
                // leaves the rest empty.
                return new TaskTrackingMetadataResult { Kind = "types", TaskTypes = typesResult.Value };

            case "statuses":
                // The taskType check runs before the capability check, so a missing taskType is
                // reported even when the provider lacks the metadata capability.
                if (string.IsNullOrWhiteSpace(taskType))
                {
                    throw new McpException("kind='statuses' requires 'taskType'.");
                }
                RequireCapability(operations, "metadata");
                var statusesResult = await operations.GetAvailableStatusesAsync(taskType, project, cancellationToken);
                if (statusesResult.IsFailed)
                {
                    throw new McpException(statusesResult.Errors[0].Message);
                }
                return new TaskTrackingMetadataResult { Kind = "statuses", Statuses = statusesResult.Value };

            case "fields":
                if (string.IsNullOrWhiteSpace(taskType))
                {
                    throw new McpException("kind='fields' requires 'taskType'.");
                }
                RequireCapability(operations, "metadata");
                var fieldsResult = await operations.GetTaskFieldsAsync(taskType, project, cancellationToken);
                if (fieldsResult.IsFailed)
                {
                    throw new McpException(fieldsResult.Errors[0].Message);
                }
                return new TaskTrackingMetadataResult { Kind = "fields", Fields = fieldsResult.Value };

            case "priorities":
                RequireCapability(operations, "metadata");
                var prioritiesResult = await operations.GetPrioritiesAsync(project, cancellationToken);
                if (prioritiesResult.IsFailed)
                {
                    throw new McpException(prioritiesResult.Errors[0].Message);
                }
                return new TaskTrackingMetadataResult { Kind = "priorities", Priorities = prioritiesResult.Value };

            case "projects":
                RequireCapability(operations, "metadata");
                // This call takes no project argument, so a project passed with kind='projects'
                // has no effect.
                var projectsResult = await operations.GetProjectsAsync(cancellationToken);
                if (projectsResult.IsFailed)
                {
                    throw new McpException(projectsResult.Errors[0].Message);
                }
                return new TaskTrackingMetadataResult { Kind = "projects", Projects = projectsResult.Value };

            case "link_types":
                // This branch runs no capability check and passes neither project nor taskType to
                // the tracker.
                var linkTypesResult = await operations.GetLinkTypesAsync(cancellationToken);
                if (linkTypesResult.IsFailed)
                {
                    throw new McpException(linkTypesResult.Errors[0].Message);
                }
                return new TaskTrackingMetadataResult { Kind = "link_types", LinkTypes = linkTypesResult.Value };

            default:
                // The message echoes the caller's original kind, not the normalized one; for a
                // null kind the quotes are empty.
                throw new McpException($"Invalid kind '{kind}'. Expected one of: 'types', 'statuses', 'fields', 'priorities', 'projects', 'link_types'.");
        }
    }

    [McpServerTool(Name = "get_available_transitions", ReadOnly = true)]
    [Description("Lists the status transitions a specific task can make from its current state. Use this before transition_task to see what's allowed.")]
    public async Task<IReadOnlyList<Common.Contracts.Models.TaskTransitionInfo>> GetAvailableTransitions(
        [Description("Task identifier.")] string taskId,
        CancellationToken cancellationToken = default)
    {
        var operations = GetOperationsOrThrow();
        // This read-only tool is gated on the 'transition' capability rather than 'metadata'.
        RequireCapability(operations, "transition");

        var result = await operations.GetAvailableTransitionsAsync(taskId, cancellationToken);
        if (result.IsFailed)
        {
            throw new McpException(result.Errors[0].Message);
        }

        return result.Value;
    }
}
