/*
 * Provides one read-only MCP tool that diffs a component in one of three modes, chosen by target
 * and by which connection names are supplied. Database modes take sessions from the session
 * manager by saved-connection name and look the component up through the first session. Draft mode
 * uses the workspace-side lookup and the drafts folder under the application data directory. All
 * diffing is delegated to the comparison service; this class validates arguments, resolves the
 * component and picks the comparison method.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Repository.Model;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// MCP tools that compare a component's workspace, database, or draft states.
/// </summary>
[McpServerToolType]
public sealed class ComparisonTools
{
    private readonly IComponentComparisonService _comparisonService;
    private readonly IComponentQueryService _queryService;
    private readonly MCPSessionManager _sessionManager;
    private readonly IWorkspaceService _workspaceService;

    /// <summary>
    /// Initializes a new instance of <see cref="ComparisonTools"/>.
    /// </summary>
    public ComparisonTools(
        IComponentComparisonService comparisonService,
        IComponentQueryService queryService,
        MCPSessionManager sessionManager,
        IWorkspaceService workspaceService)
    {
        _comparisonService = comparisonService;
        _queryService = queryService;
        _sessionManager = sessionManager;
        _workspaceService = workspaceService;
    }

    /// <summary>
    /// Compares a component against its database copy or its draft copy, returning a unified diff.
    /// </summary>
    [McpServerTool(Name = "compare_component", ReadOnly = true)]
    [Description(
        "Compares a component across two sources and returns a unified diff. " +
        "target='database' diffs the workspace copy against the live database " +
        "(requires 'connection'). " +
        "target='database' with both 'connection' and 'connectionB' diffs the " +
        "same component as scripted from each database — the workspace file is " +
        "not involved. " +
        "target='draft' diffs the workspace copy against the component's pending " +
        "draft (no connection needed).")]
    public async Task<ComparisonResult> CompareComponent(
        [Description("The component category (e.g. 'Tables', 'Views').")] string category,
        [Description("The component name.")] string name,
        [Description("What to compare against: 'database' or 'draft'.")] string target,
        [Description("Saved-connection name. For target='database': required, names the database to diff against. Ignored when target='draft'.")] string? connection = null,
        [Description("Second saved-connection name. When supplied alongside 'connection' (target='database'), the comparison is database-vs-database for the same component instead of workspace-vs-database. Otherwise ignored.")] string? connectionB = null,
        CancellationToken cancellationToken = default)
    {
        var workspace = _workspaceService.RequireCurrent;
        // This is the workspace side of every workspace-based comparison. It is computed up front,
        // although the database-vs-database mode does not use it.
        var componentsDir = Path.Combine(workspace.ProjectDirectory.FullName, workspace.WorkspaceConfiguration.ComponentPath);
        
        // Target is trimmed and lower-cased. A null target falls to the default arm and throws.
        switch (target?.Trim().ToLowerInvariant())
        {
            case "database":
            {
                // The first connection is resolved before connectionB is examined, so an unusable
                // 'connection' fails even in database-vs-database mode.
                var sessionA = _sessionManager.RequireSession(connection);
                if (!string.IsNullOrWhiteSpace(connectionB))
                {
                    // Names are compared ignoring case, so "Prod" and "prod" are rejected as the
                    // same connection before a second session is requested.
                    if (string.Equals(connection, connectionB, StringComparison.OrdinalIgnoreCase))
                        throw new McpException("'connection' and 'connectionB' must be different saved connections.");
                    
                    var sessionB = _sessionManager.RequireSession(connectionB);
                    // The component is looked up only through the first session, and that single
                    // result is diffed as scripted from both databases. It therefore has to be
                    // findable in the first database.
                    var componentB = await _queryService.FindComponentAsync(category, name, sessionA, cancellationToken)
                                   ?? throw new McpException($"Component '{name}' not found in category '{category}'.");
                    return await _comparisonService.CompareDatabasesAsync(componentB, sessionA, sessionB, cancellationToken);
                }
                
                // In workspace-vs-database mode the component also comes from the first session.
                // Its database script is diffed against files under componentsDir.
                var component = await _queryService.FindComponentAsync(category, name, sessionA, cancellationToken)
                                ?? throw new McpException($"Component '{name}' not found in category '{category}'.");
                return await _comparisonService.CompareWithDatabaseAsync(component, sessionA, componentsDir, cancellationToken);
            }
            case "draft":
            {
                // The drafts live under <ApplicationDataDirectory>/Drafts/components, the same
                // root that get_component_content uses. Here the component is found without a
                // session, and both connection arguments are ignored.
                var draftRoot = Path.Combine(workspace.ApplicationDataDirectory, "Drafts", "components");
                var component = _queryService.FindComponent(category, name)
                                ?? throw new McpException($"Component '{name}' not found in category '{category}'.");
                return await _comparisonService.CompareWithDraftAsync(component, componentsDir, draftRoot, cancellationToken);
            }
            default:
                throw new McpException($"Invalid target '{target}'. Expected 'database' or 'draft'.");
        }
    }
}
