/*
 * Provides the MCP tools that change or annotate tasks in the connected tracker: moving a task to
 * another status, listing or posting comments, and linking two tasks. Each tool validates its own
 * arguments first. Where it writes, it checks write access next, and only then resolves the
 * tracker and checks the needed capability, so the cheapest refusal is reported first. A tracker
 * failure surfaces as an McpException with the first error's message. A success returns the
 * tracker's record, a wrapped result or, for links, a summary string.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Contracts.Models;
using EldeTia.Common.Interfaces;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.TaskTracking;

[McpServerToolType]
public sealed class TaskTrackingWorkflowTools : TaskTrackingToolHandlerBase
{
    public TaskTrackingWorkflowTools(IActivityService activityService, IWorkspaceUserSettingsService workspaceUserSettingsService)
        : base(activityService, workspaceUserSettingsService)
    {
    }

    [McpServerTool(Name = "transition_task")]
    [Description("Moves a task to a new status. Use get_available_transitions first to see which statuses are reachable from the task's current state. Optionally attaches a comment alongside the transition.")]
    public async Task<TrackedTask> TransitionTask(
        [Description("Task identifier.")] string taskId,
        [Description("Target status (e.g. 'In Progress', 'Done'). Must be reachable from the task's current status.")] string targetStatus,
        [Description("Optional comment to attach with the transition. Supports Markdown formatting.")] string? comment = null,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only values are rejected here, before any permission or session check runs.
        if (string.IsNullOrWhiteSpace(taskId))
        {
            throw new McpException("Required field 'taskId' is missing or empty.");
        }
        if (string.IsNullOrWhiteSpace(targetStatus))
        {
            throw new McpException("Required field 'targetStatus' is missing or empty.");
        }

        // Write access is checked before the tracker is resolved, so a caller without write access
        // is refused even when no tracker is connected.
        RequireWriteAccess();

        var operations = GetOperationsOrThrow();
        RequireCapability(operations, "transition");

        // comment may be null; passing it here lets the tracker attach it as part of the same
        // transition call.
        var result = await operations.TransitionTaskAsync(taskId, targetStatus, comment, cancellationToken);
        if (result.IsFailed)
        {
            throw new McpException(result.Errors[0].Message);
        }

        return result.Value;
    }

    [McpServerTool(Name = "manage_task_comments")]
    [Description("Reads or posts comments on a task. Choose what to do via 'action':\n" +
        "  'list' — returns every comment on the task, oldest first. No 'comment' parameter needed. Result populates Comments.\n" +
        "  'add'  — posts a new comment on the task. Requires 'comment' (Markdown supported, must not be blank). Result populates Comment with the newly-posted record.\n" +
        "Both actions require the connected tracker to support the 'comment' capability. Posting requires write access to be enabled.")]
    public async Task<TaskCommentsResult> ManageTaskComments(
        [Description("Task identifier (e.g. a Jira issue key like 'PROJ-123' or an Azure DevOps work item ID).")] string taskId,
        [Description("Action: 'list' to read existing comments, 'add' to post a new one.")] string action,
        [Description("Comment text — required for action='add' (supports Markdown formatting, must not be blank). Ignored for 'list'.")] string? comment = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            throw new McpException("Required field 'taskId' is missing or empty.");
        }

        var operations = GetOperationsOrThrow();
        // Both actions need the 'comment' capability, so the check sits above the switch. With an
        // unsupported provider, even an invalid action gets the capability error.
        RequireCapability(operations, "comment");

        // Same normalization as the metadata tool: " LIST " matches "list", and a null action
        // reaches the default error.
        string normalized = action?.Trim().ToLowerInvariant();

        switch (normalized)
        {
            case "list":
                // Listing only reads, so no write-access check runs on this path and the comment
                // argument is ignored.
                var commentsResult = await operations.GetCommentsAsync(taskId, cancellationToken);
                if (commentsResult.IsFailed)
                {
                    throw new McpException(commentsResult.Errors[0].Message);
                }
                return new TaskCommentsResult { Action = "list", Comments = commentsResult.Value };

            case "add":
                // The blank check precedes RequireWriteAccess, so a blank comment is reported even
                // to callers without write access.
                if (string.IsNullOrWhiteSpace(comment))
                {
                    throw new McpException("Action 'add' requires 'comment' (must not be blank).");
                }
                RequireWriteAccess();
                var addResult = await operations.AddCommentAsync(taskId, comment, cancellationToken);
                if (addResult.IsFailed)
                {
                    throw new McpException(addResult.Errors[0].Message);
                }
                // Only Comment is set, holding the record the tracker returns for the newly posted
                // comment.
                return new TaskCommentsResult { Action = "add", Comment = addResult.Value };

            default:
                throw new McpException($"Invalid action '{action}'. Expected 'list' or 'add'.");
        }
    }

    [McpServerTool(Name = "link_tasks")]
    [Description("Creates a link between two tasks (e.g. 'Blocks', 'Relates', 'Cloners'). Use get_link_types first to discover available link types and their directionality.")]
    public async Task<string> LinkTasks(
        [Description("Link type name (e.g. 'Blocks'). Use get_link_types to see available types.")] string linkType,
        [Description("Inward (source) task ID — the task that is described by the link type's inward description.")] string inwardTaskId,
        [Description("Outward (target) task ID — the task that is described by the link type's outward description.")] string outwardTaskId,
        [Description("Optional comment to attach to the link. Supports Markdown formatting.")] string? comment = null,
        CancellationToken cancellationToken = default)
    {
        // The three required values are checked in order, so only the first missing one is
        // reported.
        if (string.IsNullOrWhiteSpace(linkType))
        {
            throw new McpException("Required field 'linkType' is missing or empty.");
        }
        if (string.IsNullOrWhiteSpace(inwardTaskId))
        {
            throw new McpException("Required field 'inwardTaskId' is missing or empty.");
        }
        if (string.IsNullOrWhiteSpace(outwardTaskId))
        {
            throw new McpException("Required field 'outwardTaskId' is missing or empty.");
        }

        RequireWriteAccess();

        var operations = GetOperationsOrThrow();
        RequireCapability(operations, "link");

        // comment stays null when not given; the request hands all four values to the tracker in
        // one call.
        var request = new LinkTasksRequest
        {
            LinkType = linkType,
            InwardTaskId = inwardTaskId,
            OutwardTaskId = outwardTaskId,
            Comment = comment,
        };

        var result = await operations.LinkTasksAsync(request, cancellationToken);
        if (result.IsFailed)
        {
            throw new McpException(result.Errors[0].Message);
        }

        // The tracker's returned value is not used; success yields a summary built from the
        // inputs, e.g. "Linked A-1 -> A-2 (Blocks)".
        return $"Linked {inwardTaskId} -> {outwardTaskId} ({linkType})";
    }
}
