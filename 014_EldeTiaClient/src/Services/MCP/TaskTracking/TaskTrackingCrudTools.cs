/*
 * Exposes task-tracker reads and writes as MCP tools: current user, raw query, create, fetch,
 * structured search, update and user lookup. Tools with required string arguments reject null or
 * whitespace values before anything else. Each tool then resolves the connected provider's
 * operations through the base handler, and five of the seven also check a named capability. The
 * two write tools check write access before touching the provider. Provider calls return a result
 * object; a failed result becomes an McpException carrying only the first error's message, and on
 * success most tools return the provider value directly.
 */
using System.ComponentModel;
using System.Text.Json;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Contracts.Models;
using EldeTia.Common.Interfaces;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.TaskTracking;

[McpServerToolType]
public sealed class TaskTrackingCrudTools : TaskTrackingToolHandlerBase
{
    public TaskTrackingCrudTools(
        IActivityService activityService,
        IWorkspaceUserSettingsService workspaceUserSettingsService)
        : base(activityService, workspaceUserSettingsService)
    {
    }

    [McpServerTool(Name = "get_current_user", ReadOnly = true)]
    [Description("Returns the currently authenticated user — their account ID, display name, and email. Use this to resolve 'me' or 'myself' when building search queries. For Jira, the account ID can be passed to search_tasks as the assignee, or used in raw JQL via run_query.")]
    public async Task<TrackedTaskUser> GetCurrentUser(CancellationToken cancellationToken = default)
    {
        // Neither this tool nor lookup_user checks a capability, so GetOperationsOrThrow is the
        // only gate before the provider call.
        var ops = GetOperationsOrThrow();

        var userResult = await ops.GetCurrentUserAsync(cancellationToken);
        if (userResult.IsFailed)
        {
            // Only the first error's message is surfaced and any further errors on the result are
            // dropped, so the MCP client sees a tool error rather than a partial value.
            throw new McpException(userResult.Errors[0].Message);
        }

        var user = userResult.Value;
        // Copies the three identity fields into the MCP-facing type instead of returning the
        // provider's user object.
        return new TrackedTaskUser
        {
            AccountId = user.AccountId,
            DisplayName = user.DisplayName,
            EmailAddress = user.EmailAddress
        };
    }

    [McpServerTool(Name = "run_query", ReadOnly = true)]
    [Description("Runs a raw provider-native query and returns matching tasks. For Jira: pass a JQL string (e.g. 'assignee = currentUser() AND labels = \"release\" AND sprint in openSprints() ORDER BY priority DESC'). For Azure DevOps: pass a WIQL query (e.g. 'SELECT [System.Id] FROM WorkItems WHERE [System.AssignedTo] = @Me'). Use this when the structured search_tasks tool cannot express your query.")]
    public async Task<TaskSearchResult> RunQuery(
        [Description("The provider-native query string — JQL for Jira, WIQL for Azure DevOps.")] string query,
        [Description("Maximum number of tasks to return. Defaults to 50.")] int maxResults = 50,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only queries are rejected before the provider lookup, so a blank query never
        // reaches the provider.
        if (string.IsNullOrWhiteSpace(query))
        {
            throw new McpException("Required field 'query' is missing or empty.");
        }

        var ops = GetOperationsOrThrow();
        // Raw queries share the "query" capability with get_task and search_tasks, so a provider
        // without it fails all three.
        RequireCapability(ops, "query");

        // maxResults is passed through unchanged; the default of 50 applies only when the caller
        // omits it.
        var result = await ops.RunQueryAsync(query, maxResults, cancellationToken);
        if (result.IsFailed)
        {
            throw new McpException(result.Errors[0].Message);
        }

        return result.Value;
    }

    [McpServerTool(Name = "create_task")]
    [Description("Creates a task in the connected task tracker.")]
    public async Task<TrackedTask> CreateTask(
        [Description("Task type as defined by the tracker (e.g. 'Bug', 'Story', 'Task', 'Epic').")] string type,
        [Description("Short title or summary.")] string title,
        [Description("Project key where the task should be created (e.g. 'DAT', 'PROJ'). Required for Jira; can be omitted when a parentId is provided.")] string? project = null,
        [Description("Longer description of the task. Supports Markdown formatting — use ## for headings, - for bullet lists, **bold**, *italic*, `code`, and ```language for code blocks. Markdown is converted automatically (to ADF for Jira, to HTML for Azure DevOps).")] string? description = null,
        [Description("User to assign the task to (account ID for Jira — use lookup_user to find it).")] string? assignee = null,
        [Description("Priority level (e.g. 'High', 'Medium', 'Low').")] string? priority = null,
        [Description("Labels or tags to attach.")] string[]? labels = null,
        [Description("Parent task ID — set to create this task as a sub-task.")] string? parentId = null,
        [Description(
            "Additional provider-specific fields as a JSON object. Each value is sent as-is to the provider, " +
            "so use the JSON shape its REST API expects. " +
            "Jira: text/textarea fields take a bare string — Markdown in textarea (rich-text) fields is auto-converted to Atlassian Document Format; single-select takes {\"value\":\"Option\"}; multi-select takes [{\"value\":\"A\"},{\"value\":\"B\"}]; user-picker takes {\"accountId\":\"…\"}; number takes a raw number; date takes \"YYYY-MM-DD\". Use field IDs like 'customfield_10001'. " +
            "Azure DevOps: use reference names like 'System.AreaPath' or 'Custom.YourField' with the value type the field expects (string, number, etc.). " +
            "For Html/History-typed fields (e.g. Repro Steps, Acceptance Criteria, custom HTML fields), pass Markdown — it is auto-converted to HTML.")]
            Dictionary<string, JsonElement>? customFields = null,
        CancellationToken cancellationToken = default)
    {
        // Argument checks come before RequireWriteAccess and the provider lookup, so a call
        // missing 'type' reports that field even when writes are disabled or no tracker is
        // connected.
        if (string.IsNullOrWhiteSpace(type))
        {
            throw new McpException("Required field 'type' is missing or empty.");
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            throw new McpException("Required field 'title' is missing or empty.");
        }

        // Write access is checked before the create capability, and both must pass before any
        // request is built.
        RequireWriteAccess();

        var ops = GetOperationsOrThrow();
        RequireCapability(ops, "create");

        // labels and customFields are turned from null into empty collections, so the provider
        // gets non-null values for them. project may stay null, and whether a parentId makes that
        // acceptable is not checked here.
        var request = new CreateTaskRequest
        {
            TaskType = type,
            Title = title,
            Description = description,
            Assignee = assignee,
            Priority = priority,
            Labels = labels ?? [],
            ParentId = parentId,
            ProjectKey = project,
            CustomFields = customFields ?? new(),
        };

        // The created task from the provider is returned as-is when the call succeeds.
        var result = await ops.CreateTaskAsync(request, cancellationToken);
        if (result.IsFailed)
        {
            throw new McpException(result.Errors[0].Message);
        }

        return result.Value;
    }

    [McpServerTool(Name = "get_task", ReadOnly = true)]
    [Description("Returns the full details of a task by its ID.")]
    public async Task<TrackedTask> GetTask(
        [Description("Task identifier as used by the tracker (e.g. a Jira issue key like 'PROJ-123', or an Azure DevOps work item ID).")] string taskId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            throw new McpException("Required field 'taskId' is missing or empty.");
        }

        var ops = GetOperationsOrThrow();
        // Fetching a single task is gated on the "query" capability rather than a separate read
        // flag.
        RequireCapability(ops, "query");

        var result = await ops.GetTaskAsync(taskId, cancellationToken);
        if (result.IsFailed)
        {
            throw new McpException(result.Errors[0].Message);
        }

        return result.Value;
    }

    [McpServerTool(Name = "search_tasks", ReadOnly = true)]
    [Description("Searches the connected tracker for tasks matching any combination of text, status, assignee, type, or labels. Capped at maxResults.")]
    public async Task<TaskSearchResult> SearchTasks(
        [Description("Free-text search. Matches against title, description, and other searchable fields depending on the tracker.")] string? text = null,
        [Description("Filter by task status (e.g. 'To Do', 'In Progress', 'Done').")] string? status = null,
        [Description("Filter by assignee. Use 'me' to match the currently authenticated user.")] string? assignee = null,
        [Description("Filter by task type (e.g. 'Bug', 'Story').")] string? type = null,
        [Description("Filter by labels or tags. All specified labels must be present (AND logic).")] string[]? labels = null,
        [Description("Maximum number of tasks to return. Defaults to 50.")] int maxResults = 50,
        CancellationToken cancellationToken = default)
    {
        // No argument is required; with every filter null the query carries only MaxResults, and
        // what an unfiltered search returns is decided by the provider.
        var ops = GetOperationsOrThrow();
        RequireCapability(ops, "query");

        // labels is passed as given, null included, rather than replaced with an empty array as in
        // CreateTask.
        var query = new TaskSearchQuery
        {
            TextSearch = text,
            Status = status,
            Assignee = assignee,
            TaskType = type,
            Labels = labels,
            MaxResults = maxResults,
        };

        var result = await ops.SearchTasksAsync(query, cancellationToken);
        if (result.IsFailed)
        {
            throw new McpException(result.Errors[0].Message);
        }

        return result.Value;
    }

    [McpServerTool(Name = "update_task")]
    [Description("Updates one or more fields on an existing task. At least one field must be supplied.")]
    public async Task<TrackedTask> UpdateTask(
        [Description("Task identifier.")] string taskId,
        [Description("New title.")] string? title = null,
        [Description("New description. Supports Markdown formatting (## headings, - bullets, **bold**, *italic*, `code`, ```code blocks). Auto-converted to the provider's native format (ADF for Jira, HTML for Azure DevOps).")] string? description = null,
        [Description("New assignee (account ID for Jira, display name for Azure DevOps). Use lookup_user to find account IDs.")] string? assignee = null,
        [Description("New priority.")] string? priority = null,
        [Description("New labels or tags — replaces the existing set.")] string[]? labels = null,
        [Description("New parent task ID — set to reparent this task under an epic or parent issue.")] string? parentId = null,
        [Description(
            "Additional provider-specific fields as a JSON object. Each value is sent as-is to the provider, " +
            "so use the JSON shape its REST API expects. " +
            "Jira: text/textarea fields take a bare string — Markdown in textarea (rich-text) fields is auto-converted to Atlassian Document Format; single-select takes {\"value\":\"Option\"}; multi-select takes [{\"value\":\"A\"},{\"value\":\"B\"}]; user-picker takes {\"accountId\":\"…\"}; number takes a raw number; date takes \"YYYY-MM-DD\". Use field IDs like 'customfield_10001'. " +
            "Azure DevOps: use reference names like 'System.AreaPath' or 'Custom.YourField' with the value type the field expects (string, number, etc.). " +
            "For Html/History-typed fields (e.g. Repro Steps, Acceptance Criteria, custom HTML fields), pass Markdown — it is auto-converted to HTML.")]
            Dictionary<string, JsonElement>? customFields = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            throw new McpException("Required field 'taskId' is missing or empty.");
        }

        // The check is against null only, so an empty string or an empty labels array counts as a
        // supplied field; for example labels: [] alone passes and is forwarded as an empty set.
        if (title == null && description == null && assignee == null &&
            priority == null && labels == null && parentId == null && customFields == null)
        {
            throw new McpException("At least one field to update must be provided.");
        }

        // As in create_task, argument errors come before the write-access check, which comes
        // before the update capability check.
        RequireWriteAccess();

        var ops = GetOperationsOrThrow();
        RequireCapability(ops, "update");

        // Fields are forwarded as given, with null meaning not supplied; unlike CreateTask, labels
        // and customFields are not replaced with empty collections, which keeps null distinct from
        // empty for the provider.
        var request = new UpdateTaskRequest
        {
            Title = title,
            Description = description,
            Assignee = assignee,
            Priority = priority,
            Labels = labels,
            ParentId = parentId,
            CustomFields = customFields,
        };

        var result = await ops.UpdateTaskAsync(taskId, request, cancellationToken);
        if (result.IsFailed)
        {
            throw new McpException(result.Errors[0].Message);
        }

        return result.Value;
    }

    [McpServerTool(Name = "lookup_user", ReadOnly = true)]
    [Description("Searches for users by display name or email address. Returns matching users with their account IDs — use these IDs when assigning tasks via create_task or update_task.")]
    public async Task<IReadOnlyList<TaskTrackingUser>> LookupUser(
        [Description("Search string — a display name or email address (partial matches supported).")] string searchString,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(searchString))
        {
            throw new McpException("Required field 'searchString' is missing or empty.");
        }

        // This method only rejects blank input and forwards the search string; how matching works
        // is left to the provider.
        var ops = GetOperationsOrThrow();

        var result = await ops.SearchUsersAsync(searchString, cancellationToken);
        if (result.IsFailed)
        {
            throw new McpException(result.Errors[0].Message);
        }

        return result.Value;
    }
}
