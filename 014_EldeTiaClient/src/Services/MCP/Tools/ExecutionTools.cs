/*
 * Runs a component's SQL file against a database session chosen by saved-connection name. The
 * component is looked up through the query service for that session. Its script is read from the
 * project's component folder using the indexed relative path, and the text is passed to the script
 * execution service with a commit or rollback mode derived from dryRun.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Workspace;
using EldeTia.Foundation.Database;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// MCP tools for executing code components against a database.
/// </summary>
[McpServerToolType]
public sealed class ExecutionTools
{
    private readonly IScriptExecutionService _executionService;
    private readonly IComponentQueryService _queryService;
    private readonly MCPSessionManager _sessionManager;
    private readonly IWorkspaceService _workspaceService;
    private readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;

    /// <summary>
    /// Initialises a new instance of the <see cref="ExecutionTools"/> class.
    /// </summary>
    /// <param name="executionService">Service for script execution.</param>
    /// <param name="queryService">Service for component lookup.</param>
    /// <param name="sessionManager">Connection-aware accessor for the live database session.</param>
    /// <param name="workspaceService">Workspace service for path resolution.</param>
    /// <param name="workspaceUserSettingsService">User settings service for write access control.</param>
    public ExecutionTools(IScriptExecutionService executionService, IComponentQueryService queryService, MCPSessionManager sessionManager, IWorkspaceService workspaceService, IWorkspaceUserSettingsService workspaceUserSettingsService)
    {
        _executionService = executionService;
        _queryService = queryService;
        _sessionManager = sessionManager;
        _workspaceService = workspaceService;
        _workspaceUserSettingsService = workspaceUserSettingsService;
    }

    [McpServerTool(Name = "execute_script", Destructive = true)]
    [Description("Runs a component's SQL script against the named database. Defaults to a safe dry run (dryRun=true) that rolls back at the end. Set dryRun=false to commit. Note: on Oracle, DDL statements (CREATE/ALTER/DROP) auto-commit — they cannot be rolled back, so dryRun does not protect them.")]
    public async Task<ScriptExecutionResult> ExecuteScript(
        [Description("The component category (e.g. 'Tables', 'Views').")] string category,
        [Description("The component name.")] string name,
        [Description("When true (default), the script is executed inside a transaction that is rolled back — results and errors are returned without persisting changes. Set false to commit. On Oracle, DDL statements auto-commit regardless of this flag.")] bool dryRun = true,
        [Description("Saved-connection name to run against. Use list_saved_connections to discover names.")] string? connection = null,
        CancellationToken cancellationToken = default)
    {
        var workspace = _workspaceService.RequireCurrent;
        var session = _sessionManager.RequireSession(connection);
        // dryRun=true maps to CommitMode.Rollback and false to CommitMode.Commit; this mode is the
        // only thing that differs between the two kinds of run.
        var commitMode = dryRun ? CommitMode.Rollback : CommitMode.Commit;

        // The write guard applies to dry runs as well, under the Deployment category rather than
        // ComponentAuthoring.
        WriteOperationGuard.RequireWriteAccess(_workspaceUserSettingsService, MCPToolCategory.Deployment);

        var component = await _queryService.FindComponentAsync(category, name, session, cancellationToken)
            ?? throw new McpException($"Component '{name}' not found in category '{category}'.");

        // Read the script from the actual file on disk using the indexed relative path.
        var componentsDir = workspace.WorkspaceConfiguration.ComponentPath;
        // The path is the project directory, then the configured ComponentPath, then the
        // component's RelativeFileName. For example, RelativeFileName 'Tables/Orders.sql' under
        // ComponentPath 'src' resolves to <project>/src/Tables/Orders.sql.
        var absoluteFilePath = System.IO.Path.Combine(workspace.ProjectDirectory.FullName, componentsDir, component.RelativeFileName);
        // A component that is present in the index but missing on disk is reported with the full
        // path that was tried.
        if (!System.IO.File.Exists(absoluteFilePath))
        {
            throw new McpException($"Component file not found at '{absoluteFilePath}'.");
        }

        var scriptText = await System.IO.File.ReadAllTextAsync(absoluteFilePath, cancellationToken);

        // 'Script Execution' is passed to the execution service as a label alongside the script,
        // session and mode, and the service's result is returned unchanged.
        return await _executionService.ExecuteScriptAsync(scriptText, session, commitMode, cancellationToken, "Script Execution");
    }
}
