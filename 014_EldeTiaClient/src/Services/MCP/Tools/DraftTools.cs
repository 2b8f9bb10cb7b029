/*
 * Lists and acts on pending component drafts kept under the workspace's application data
 * directory, in Drafts/components. Listing is read-only. Processing first passes the write-access
 * guard, then turns either the caller's names or every draft in the category into workspace
 * components, and hands them to the draft service to apply into the project's component folder or
 * to discard.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Workspace;
using EldeTia.Repository.Model;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// MCP tools for managing component drafts.
/// </summary>
[McpServerToolType]
public sealed class DraftTools
{
    private readonly IComponentDraftService _draftService;
    private readonly IComponentQueryService _queryService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;

    /// <summary>
    /// Initialises a new instance of the <see cref="DraftTools"/> class.
    /// </summary>
    /// <param name="draftService">Service for draft management.</param>
    /// <param name="queryService">Service for component lookup.</param>
    /// <param name="workspaceService">Workspace service for path resolution.</param>
    /// <param name="workspaceUserSettingsService">User settings service for write access control.</param>
    public DraftTools(IComponentDraftService draftService, IComponentQueryService queryService, IWorkspaceService workspaceService, IWorkspaceUserSettingsService workspaceUserSettingsService)
    {
        _draftService = draftService;
        _queryService = queryService;
        _workspaceService = workspaceService;
        _workspaceUserSettingsService = workspaceUserSettingsService;
    }

    [McpServerTool(Name = "list_drafts", ReadOnly = true)]
    [Description("Lists components that have a pending draft — a proposed change that hasn't been applied yet. Optionally filter to a single category.")]
    public async Task<List<DraftInfo>> ListDrafts(
        [Description("Optional category to filter drafts by.")] string? category = null,
        CancellationToken cancellationToken = default)
    {
        // Built the same way as in ProcessDraft; the two must agree or listing and processing
        // would look at different drafts.
        var draftDir = Path.Combine(_workspaceService.RequireCurrent.ApplicationDataDirectory, "Drafts", "components");
        return await _draftService.ListDraftsAsync(category, draftDir, cancellationToken);
    }

    [McpServerTool(Name = "process_draft")]
    [Description("Acts on one or more pending drafts. action='apply' promotes drafts to the workspace (draft becomes the new workspace version and is removed). action='discard' deletes drafts without modifying the workspace. Omit names to act on every pending draft in the category.")]
    public async Task<List<DraftOperationResult>> ProcessDraft(
        [Description("The component category (e.g. 'Tables', 'Views').")] string category,
        [Description("Action to take on the resolved drafts: 'apply' or 'discard'.")] string action,
        [Description("Optional: specific component names. If omitted, processes all drafts in the category.")] List<string>? names = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before any lookup, so a caller without write access gets the permission error
        // even for an unknown category or action.
        WriteOperationGuard.RequireWriteAccess(_workspaceUserSettingsService, MCPToolCategory.ComponentAuthoring);

        var workspace = _workspaceService.RequireCurrent;
        var draftDir = Path.Combine(workspace.ApplicationDataDirectory, "Drafts", "components");

        // Components are resolved before the action is validated, so an unknown name or an empty
        // category throws before an invalid action is reported.
        var components = await ResolveDraftComponentsAsync(category, names, draftDir, cancellationToken);

        var normalisedAction = action?.Trim().ToLowerInvariant();
        switch (normalisedAction)
        {
            case "apply":
                // The apply target is the project directory joined with the configured component
                // path, the same root ExecutionTools reads scripts from.
                var workspaceComponentsDir = Path.Combine(workspace.ProjectDirectory.FullName, workspace.WorkspaceConfiguration.ComponentPath);
                return await _draftService.ApplyDraftsAsync(components, draftDir, workspaceComponentsDir, cancellationToken);

            case "discard":
                return await _draftService.DiscardDraftsAsync(components, draftDir, cancellationToken);

            default:
                throw new McpException($"Invalid action '{action}'. Expected 'apply' or 'discard'.");
        }
    }

    /// <summary>
    /// Resolves SqlComponents to operate on. When <paramref name="names"/> is supplied, looks each one up in
    /// the workspace; otherwise enumerates every pending draft in the category and resolves back to its
    /// canonical SqlComponent. Throws when no work is found.
    /// </summary>
    private async Task<List<SqlComponent>> ResolveDraftComponentsAsync(
        string category,
        List<string>? names,
        string draftDir,
        CancellationToken cancellationToken)
    {
        // A non-empty names list is resolved directly against the workspace index; an empty list
        // behaves like null and falls through to every draft in the category. Each name must exist
        // or the whole call throws, and whether a name actually has a draft is not checked here.
        if (names is { Count: > 0 })
        {
            var components = new List<SqlComponent>();
            foreach (var requestedName in names)
            {
                var found = _queryService.FindComponent(category, requestedName)
                    ?? throw new McpException($"Component '{requestedName}' not found in category '{category}'.");
                components.Add(found);
            }

            return components;
        }

        // The category filter goes to the draft service, and zero drafts is an error rather than
        // an empty result.
        var drafts = await _draftService.ListDraftsAsync(category, draftDir, cancellationToken);
        if (drafts.Count == 0)
        {
            throw new McpException($"No drafts found in category '{category}'.");
        }

        var resolved = new List<SqlComponent>();
        foreach (var draft in drafts)
        {
            // Drafts whose component no longer resolves are left out, so the returned list can be
            // shorter than the draft list, or empty.
            var found = _queryService.FindComponent(draft.Category, draft.Name);
            if (found != null)
            {
                resolved.Add(found);
            }
        }

        return resolved;
    }
}
