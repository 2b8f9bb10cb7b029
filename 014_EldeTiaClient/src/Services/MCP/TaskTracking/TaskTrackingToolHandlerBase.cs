/*
 * Shared plumbing for the task-tracking MCP tools. It finds the tracker behind the current
 * activity session, maps capability names to the provider's flags, and delegates write checks.
 * Each refusal becomes an McpException that the tool reports to the client.
 */
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Contracts.Models;
using EldeTia.Common.Interfaces;
using ModelContextProtocol;

namespace EldeTia.Client.Services.MCP.TaskTracking;

public abstract class TaskTrackingToolHandlerBase
{
    private readonly IActivityService _activityService;
    private readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;

    protected TaskTrackingToolHandlerBase(
        IActivityService activityService,
        IWorkspaceUserSettingsService workspaceUserSettingsService)
    {
        _activityService = activityService;
        _workspaceUserSettingsService = workspaceUserSettingsService;
    }

    protected void RequireWriteAccess()
    {
        // Delegates to WriteOperationGuard under the TaskTracking category; tools call it before
        // any tracker write.
        WriteOperationGuard.RequireWriteAccess(_workspaceUserSettingsService, MCPToolCategory.TaskTracking);
    }

    protected ITaskTrackingOperations? GetOperations()
    {
        // Yields null both when there is no session and when the session does not implement
        // ITaskTrackingOperations.
        return _activityService.ActivitySession as ITaskTrackingOperations;
    }

    protected ITaskTrackingOperations GetOperationsOrThrow()
    {
        var operations = GetOperations();
        if (operations is null)
        {
            throw new McpException("No task tracker is connected. Ask the user to connect Jira or Azure DevOps in EldeTia.");
        }
        return operations;
    }

    /// <summary>
    /// Returns null when the operation is supported; otherwise, returns the "not supported" message.
    /// </summary>
    protected static string? CheckCapability(ITaskTrackingOperations ops, string capability)
    {
        var caps = ops.GetCapabilities();
        if (IsCapabilitySupported(caps, capability))
        {
            return null;
        }

        // Example: an unsupported "link" gives "The 'link' operation is not supported by "
        // followed by the provider's ProviderName.
        return $"The '{capability}' operation is not supported by {caps.ProviderName}.";
    }

    protected static void RequireCapability(ITaskTrackingOperations ops, string capability)
    {
        var error = CheckCapability(ops, capability);
        if (error is not null)
        {
            throw new McpException(error);
        }
    }

    /// <summary>
    /// Names are matched exactly and case-sensitively. Any name outside these seven, such as a
    /// typo, counts as unsupported, so RequireCapability throws rather than letting the call
    /// through.
    /// </summary>
    private static bool IsCapabilitySupported(TaskTrackingCapabilities caps, string capability) => capability switch
    {
        "create" => caps.CanCreate,
        "update" => caps.CanUpdate,
        "transition" => caps.CanTransition,
        "comment" => caps.CanComment,
        "query" => caps.CanQuery,
        "metadata" => caps.CanGetMetadata,
        "link" => caps.CanLink,
        _ => false,
    };
}
