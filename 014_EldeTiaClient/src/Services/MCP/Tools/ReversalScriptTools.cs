using System.ComponentModel;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Models;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Database;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Foundation.Deployment.Model;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// MCP tool for generating reversal (rollback) scripts for an EXISTING deployment file
/// in the active workspace. Wraps the <see cref="IDeploymentService.GenerateScripts"/>
/// pipeline in reverse mode.
///
/// Reversal accuracy depends on the database, NOT on workspace file contents.
/// Each item in the deployment file is reversed against the live database state
/// for the named connection — the database is the source of truth for what the
/// state was before deployment.
///
/// Workspace files are used only to identify which components to reverse
/// (their FilePath references). The file must exist for each item, otherwise
/// the call fails with an actionable error so the agent can ask the user to
/// revert their workspace first.
///
/// The optional <paramref name="taskId"/> parameter defaults to the workspace's
/// current task — either explicitly selected in the UI or auto-detected from the
/// active VC branch's stored active-task association. Resolution logic lives in
/// <see cref="IActiveTaskService"/>; this tool simply consumes it.
/// </summary>
[McpServerToolType]
public sealed class ReversalScriptTools
{
    private readonly DeploymentFileTools _deploymentFileTools;
    private readonly IWorkspaceService _workspaceService;
    private readonly MCPSessionManager _sessionManager;
    private readonly IDeploymentService _deploymentService;
    private readonly IActiveTaskService _activeTaskService;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public ReversalScriptTools(
        DeploymentFileTools deploymentFileTools,
        IWorkspaceService workspaceService,
        MCPSessionManager sessionManager,
        IDeploymentService deploymentService,
        IActiveTaskService activeTaskService)
    {
        // All dependencies are checked eagerly, so a misconfigured container fails at construction
        // rather than on the first tool call.
        ArgumentNullException.ThrowIfNull(deploymentFileTools);
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(sessionManager);
        ArgumentNullException.ThrowIfNull(deploymentService);
        ArgumentNullException.ThrowIfNull(activeTaskService);

        _deploymentFileTools  = deploymentFileTools;
        _workspaceService     = workspaceService;
        _sessionManager       = sessionManager;
        _deploymentService    = deploymentService;
        _activeTaskService    = activeTaskService;
    }

    [McpServerTool(Name = "generate_reversal_scripts", ReadOnly = true), Description(
        // The intent here is to hand the agent a definite, accurate model of
        // where the returned SQL came from. The most common failure mode is the
        // agent assuming reversals are derived from workspace file contents (and
        // therefore being misled by a workspace that's out of sync with the
        // environment). The reversal SQL is generated against the live database
        // state of the named target connection — the workspace is only used to
        // locate which components to reverse.
        "Generates reversal (rollback) scripts for the deployment file attached to a task, against a named target database. " +
        "For object components (procedures, views, functions, tables, etc.) the reversal SQL is queried from the target database's current state — so reversal accuracy depends on the database, not on workspace file contents. Workspace files are only used to identify which components to reverse; they must exist for each item in the deployment file. " +
        "Static data templates are an exception — those reversal artefacts are copied from the workspace file verbatim and so will diverge if the workspace differs from the version-pinned file. " +
        "If 'taskId' is omitted, the workspace's current active task is used (resolved from the current branch's stored association or auto-detected from its name). Throws when omitted and no current task is set.")]
    public async Task<IReadOnlyList<GeneratedReversalScript>> GenerateReversalScripts(
        [Description("Name of a saved database connection to use as the target — reversal SQL is generated against this database's current state.")]
        string connectionName,
        [Description("Task identifier (e.g. a Jira issue key like 'PROJ-123' or an Azure DevOps work item ID). Optional — defaults to the workspace's current active task.")]
        string? taskId = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(connectionName))
        {
            throw new McpException("Required field 'connectionName' is missing or empty.");
        }

        // The task is resolved before any file or database work, so a missing task fails fast.
        string resolvedTaskId = ResolveTaskId(taskId);

        // -------- workspace + deployment file ----------
        Common.Workspace.Workspace workspace = _workspaceService.RequireCurrent;
        string workspaceDir  = workspace.ProjectDirectory.FullName;
        DeploymentFileResult deployResult = await _deploymentFileTools
            .GetDeploymentFileCore(resolvedTaskId, cancellationToken);

        DeployFile deployFile;
        try
        {
            deployFile = DeployFileLoader.DeserializeFromXmlString(deployResult.Content);
        }
        catch (Exception ex)
        {
            throw new McpException($"Failed to parse deployment file XML: {ex.Message}");
        }

        // An empty item list is rejected here. The Path-less case is checked separately below.
        if (deployFile.DeploymentItems.Count == 0)
        {
            throw new McpException("Deployment file contains no items.");
        }

        // -------- workspace files must all exist ----------
        var scriptItems = new List<IScriptItem>(deployFile.DeploymentItems.Count);
        foreach (DeploymentItem item in deployFile.DeploymentItems)
        {
            // Items without a Path are skipped silently. Only when every item lacks one does the
            // call fail below.
            if (string.IsNullOrWhiteSpace(item.Path))
            {
                continue;
            }

            // Relative item paths are resolved against the project directory. An absolute
            // item.Path would replace workspaceDir under Path.Combine.
            string fullPath = Path.Combine(workspaceDir, item.Path);
            if (!File.Exists(fullPath))
            {
                throw new McpException(
                    $"Deployment item references file '{item.Path}' which does not exist in the workspace " +
                    $"at '{fullPath}'. Reversal generation requires every referenced component to be present " +
                    $"in the current workspace.");
            }

            // The Context value combines the parent folder and the file name, for example
            // "Procedures/GetOrder.sql".
            scriptItems.Add(new ScriptItem
            {
                FilePath = fullPath,
                Context = Path.GetFileName(Path.GetDirectoryName(fullPath)!) + "/" + Path.GetFileName(fullPath)
            });
        }

        if (scriptItems.Count == 0)
        {
            throw new McpException("Deployment file has no items with a Path attribute.");
        }

        // -------- session + temp directory ----------
        IDatabaseSession session = _sessionManager.RequireSession(connectionName);

        // A unique GUID folder per call keeps concurrent reversal runs from overwriting each
        // other's output.
        string tempDir = Path.Combine(Path.GetTempPath(), $"eldetia_mcp_reversal_{Guid.NewGuid():N}");
        try
        {
            List<DatabaseScriptItem> scriptItemsResults = _deploymentService.GenerateScripts(
                tempDir,
                scriptItems,
                session,
                "EldeTia.MCP",
                _logger,
                ScriptMode.Reversal,
                cancellationToken)
                ?? throw new McpException("Reversal script generation returned no results — output directory could not be created.");

            var results = new List<GeneratedReversalScript>(scriptItemsResults.Count);
            foreach (DatabaseScriptItem item in scriptItemsResults)
            {
                // Sql stays null when the generated file is missing or unreadable. The item is
                // still returned, with NotFound reported by the generator.
                string? sql = null;
                if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                {
                    try
                    {
                        sql = await File.ReadAllTextAsync(item.FilePath, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed reading generated reversal script {Path}", item.FilePath);
                    }
                }

                results.Add(new GeneratedReversalScript
                {
                    Sequence     = item.Sequence,
                    RelativePath = item.RelativePath,
                    Sql          = sql,
                    NotFound     = item.NotFound
                });
            }

            // The SQL is read fully into memory before the finally block deletes tempDir, so the
            // results never point at deleted files.
            return results;
        }
        finally
        {
            // Cleanup failures are only logged, so they never hide the result or the original
            // exception.
            try
            {
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, recursive: true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to clean up temp reversal directory {Dir}", tempDir);
            }
        }
    }

    /// <summary>
    /// Returns the explicit taskId if provided; otherwise falls back to the
    /// workspace's current task via <see cref="IActiveTaskService"/>. Throws
    /// when neither is available so the caller (typically an agent) gets a
    /// clear error rather than silently picking nothing.
    /// </summary>
    private string ResolveTaskId(string? explicitTaskId)
    {
        if (!string.IsNullOrWhiteSpace(explicitTaskId))
        {
            // An explicit task ID is trimmed, while the active-task value is returned as the
            // service provides it.
            return explicitTaskId.Trim();
        }

        string? current = _activeTaskService.CurrentTaskId;
        if (!string.IsNullOrWhiteSpace(current))
        {
            return current!;
        }

        throw new McpException(
            "No task ID was provided and no active task is set for the current branch. " +
            "Pass 'taskId' explicitly, or have the user set a task via the status bar.");
    }
}
