/*
 * Exposes one read-only MCP tool that reports which task-tracker operations are available. It asks
 * the shared base handler for the current operations object. A null result is treated as no
 * tracker being connected and produces a response with only IsConnected and Message set. Otherwise
 * the provider's capability record is copied flag by flag into the response.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Contracts.Models;
using EldeTia.Common.Interfaces;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.TaskTracking;

[McpServerToolType]
public sealed class TaskTrackingCapabilitiesTools : TaskTrackingToolHandlerBase
{
    public TaskTrackingCapabilitiesTools(
        IActivityService activityService,
        IWorkspaceUserSettingsService workspaceUserSettingsService)
        : base(activityService, workspaceUserSettingsService)
    {
    }

    [McpServerTool(Name = "get_task_tracking_capabilities", ReadOnly = true)]
    [Description("Reports what the connected task tracker supports — creating, updating, commenting, transitioning, searching, metadata lookup. When no tracker is connected, returns IsConnected=false with a Message; every capability flag is false.")]
    public TaskTrackingCapabilitiesResponse GetCapabilities()
    {
        var operations = GetOperations();
        if (operations == null)
        {
            return new TaskTrackingCapabilitiesResponse
            {
                IsConnected = false,
                Message = "No task tracker is connected. Ask the user to connect Jira or Azure DevOps in EldeTia."
            };
        }

        // ProviderName and the seven Can* flags are copied one-to-one, so a capability added on
        // the provider side needs a matching line here or it never reaches the client.
        var capabilities = operations.GetCapabilities();
        return new TaskTrackingCapabilitiesResponse
        {
            IsConnected = true,
            ProviderName = capabilities.ProviderName,
            CanCreate = capabilities.CanCreate,
            CanUpdate = capabilities.CanUpdate,
            CanTransition = capabilities.CanTransition,
            CanComment = capabilities.CanComment,
            CanQuery = capabilities.CanQuery,
            CanGetMetadata = capabilities.CanGetMetadata,
            CanLink = capabilities.CanLink,
        };
    }
}
