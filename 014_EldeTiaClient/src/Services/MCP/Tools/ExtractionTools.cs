/*
 * Exposes an MCP tool that writes component scripts from a database session to one of three
 * places: the workspace component tree, a draft area under the application data directory, or a
 * single folder inside the workspace. ExtractComponents checks write access, gets the current
 * workspace and the session for the named connection, normalises target and scriptType, and
 * dispatches to one of three core methods. The workspace and draft paths resolve their components
 * through ResolveComponentsAsync, pass the whole list to the extraction service with a parallelism
 * limit of five, and then publish a ComponentDraftChangedEvent for the components they wrote. The
 * location path looks up one named component and keeps its output folder inside the workspace
 * through ResolveAndValidateWorkspacePath.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Extensions;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Repository.Model;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// The MCP server finds this class through its attribute, and the services from the primary
/// constructor are shared by the tool method and its helpers.
/// </summary>
[McpServerToolType]
public sealed class ExtractionTools(
    IComponentExtractionService extractionService,
    IComponentQueryService queryService,
    MCPSessionManager sessionManager,
    IWorkspaceService workspaceService,
    IEventAggregatorService eventAggregatorService,
    IWorkspaceUserSettingsService workspaceUserSettingsService)
{
    /// <summary>
    /// It is marked Destructive because it writes script files into the workspace.
    /// </summary>
    [McpServerTool(Name = "extract_components", Destructive = true)]
    [Description(
        "Extracts component scripts from the database. target='workspace' (default) writes scripts straight into the workspace component tree. target='draft' writes them as drafts for review (only when the database version differs from the workspace). target='location' writes a single component to outputDirectory (must be inside the workspace; requires names with exactly one entry). scriptType='create' (default) extracts CREATE scripts; scriptType='drop' extracts DROP scripts (only valid for target='workspace'). Omit names to extract every component in the category (not allowed for target='location').")]
    public async Task<List<ExtractOperationResult>> ExtractComponents(
        [Description("The component category (e.g. 'Tables', 'Views').")]
        string category,
        [Description("Where to write the extracted scripts: 'workspace' (default), 'draft', or 'location'.")]
        string target = "workspace",
        [Description("Optional: specific component names. If omitted, extracts all components in the category. Required (and must contain exactly one name) when target='location'.")]
        List<string>? names = null,
        [Description("Script flavour for target='workspace': 'create' (default) or 'drop'. Ignored for other targets.")]
        string scriptType = "create",
        [Description(
            "Output folder for target='location'. Either absolute or relative to the workspace root; must resolve inside the workspace.")]
        string? outputDirectory = null,
        [Description("Saved-connection name to run against. Use list_saved_connections to discover names.")]
        string? connection = null,
        CancellationToken cancellationToken = default)
    {
        // The write-access check comes first, so it runs before any workspace, session or file is
        // touched.
        WriteOperationGuard.RequireWriteAccess(workspaceUserSettingsService, MCPToolCategory.ComponentAuthoring);

        var workspace = workspaceService.RequireCurrent;
        // The workspace and session are obtained before target is validated, so these lookups run
        // even when the target is invalid.
        var session = sessionManager.RequireSession(connection);

        // Null falls back to the default, and padding and casing are ignored, so ' Draft ' becomes
        // 'draft'; scriptType is handled the same way.
        var normalised = (target ?? "workspace").Trim().ToLowerInvariant();
        var normalisedScript = (scriptType ?? "create").Trim().ToLowerInvariant();

        switch (normalised)
        {
            case "workspace":
                return await ExtractToWorkspaceCore(category, names, session, workspace, normalisedScript, cancellationToken);
            case "draft":
                // Draft and location accept only 'create', so any other scriptType gets this
                // error, not only 'drop'.
                if (normalisedScript != "create")
                    throw new McpException(
                        "scriptType='drop' is only valid for target='workspace'.");
                return await ExtractToDraftCore(category, names, session, workspace, cancellationToken);
            case "location":
                if (normalisedScript != "create")
                    throw new McpException(
                        "scriptType='drop' is only valid for target='workspace'.");
                return new List<ExtractOperationResult>
                {
                    await ExtractToLocationCore(category, names, outputDirectory, session, workspace, cancellationToken)
                };
            default:
                throw new McpException(
                    $"Invalid target '{target}'. Expected 'workspace', 'draft', or 'location'.");
        }
    }

    private async Task<List<ExtractOperationResult>> ExtractToWorkspaceCore(
        string category,
        List<string>? names,
        EldeTia.Foundation.Database.Interfaces.IDatabaseSession session,
        EldeTia.Common.Workspace.Workspace workspace,
        string scriptType,
        CancellationToken cancellationToken)
    {
        // scriptType arrives already trimmed and lower-cased, and only the workspace path reaches
        // this switch, so this is where an unknown value such as 'alter' is rejected.
        var asDelete = scriptType switch
        {
            "create" => false,
            "drop" => true,
            _ => throw new McpException($"Invalid scriptType '{scriptType}'. Expected 'create' or 'drop'.")
        };
        // Scripts go under the project directory joined with the configured component path, so
        // project '/ws' with path 'Components' gives '/ws/Components'.
        var componentsDir = Path.Combine(
            workspace.ProjectDirectory.FullName,
            workspace.WorkspaceConfiguration.ComponentPath);

        // All names are resolved before extraction starts, so an unknown name ends the call with
        // nothing written.
        var resolved = await ResolveComponentsAsync(category, names, session, cancellationToken);
        var results = await extractionService.ExtractToWorkspaceAsync(
            resolved, session, componentsDir, asDelete,
            maxDegreeOfParallelism: 5, cancellationToken: cancellationToken);

        // Only successful results are announced, so no event is published when every item failed.
        var written = results.Where(r => r.Success).Select(r => r.ComponentId).ToList();
        if (written.Count > 0)
            eventAggregatorService.PublishOnCurrentThread(new ComponentDraftChangedEvent
            {
                ComponentIds = written,
                ChangeType = DraftChangeType.ComponentExtracted
            });

        // The message joins the prefix with the changed flag, so a drop extraction whose
        // FileChanged is false reports 'Delete script extracted (unchanged)'. A failure carries
        // the service's error text and has FileChanged set to false.
        var prefix = asDelete ? "Delete script extracted" : "Extracted";
        return results.Select(r => new ExtractOperationResult
        {
            ComponentName = r.ComponentName,
            Success = r.Success,
            FileChanged = r.Success && r.FileChanged,
            Message = r.Success
                ? (r.FileChanged ? $"{prefix} (changed)" : $"{prefix} (unchanged)")
                : r.ErrorMessage
        }).ToList();
    }

    private async Task<List<ExtractOperationResult>> ExtractToDraftCore(
        string category,
        List<string>? names,
        EldeTia.Foundation.Database.Interfaces.IDatabaseSession session,
        EldeTia.Common.Workspace.Workspace workspace,
        CancellationToken cancellationToken)
    {
        // Drafts live under the application data directory rather than the project, and the
        // workspace component folder is passed alongside it to the batch call.
        var draftDir = Path.Combine(workspace.ApplicationDataDirectory, "Drafts", "components");
        var componentsDir = Path.Combine(
            workspace.ProjectDirectory.FullName,
            workspace.WorkspaceConfiguration.ComponentPath);

        var resolved = await ResolveComponentsAsync(category, names, session, cancellationToken);
        var results = await extractionService.ExtractToDraftBatchAsync(
            resolved, session, draftDir, componentsDir,
            maxDegreeOfParallelism: 5, cancellationToken: cancellationToken);

        // Only entries whose Created flag is set count as written and go into the DraftCreated
        // event.
        var createdIds = results.Where(r => r.Result.Created).Select(r => r.Component.Id).ToList();
        if (createdIds.Count > 0)
            eventAggregatorService.PublishOnCurrentThread(new ComponentDraftChangedEvent
            {
                ComponentIds = createdIds,
                ChangeType = DraftChangeType.DraftCreated
            });

        // Every draft entry reports Success as true; an entry with no draft created keeps the
        // service's message and has FileChanged set to false.
        return results.Select(r => new ExtractOperationResult
        {
            ComponentName = r.Component.Name,
            Success = true,
            FileChanged = r.Result.Created,
            Message = r.Result.Created ? "Draft created" : r.Result.Message
        }).ToList();
    }

    private async Task<ExtractOperationResult> ExtractToLocationCore(
        string category,
        List<string>? names,
        string? outputDirectory,
        EldeTia.Foundation.Database.Interfaces.IDatabaseSession session,
        EldeTia.Common.Workspace.Workspace workspace,
        CancellationToken cancellationToken)
    {
        if (names is null || names.Count != 1)
            throw new McpException(
                "target='location' requires exactly one component name in 'names'.");
        if (string.IsNullOrWhiteSpace(outputDirectory))
            throw new McpException(
                "target='location' requires 'outputDirectory'.");

        var name = names[0];
        // The path check runs before the component lookup, so a folder outside the workspace is
        // refused without querying the database.
        var resolvedDir = ResolveAndValidateWorkspacePath(workspace.ProjectDirectory.FullName, outputDirectory);
        var component = await queryService.FindComponentAsync(category, name, session, cancellationToken)
                        ?? throw new McpException($"Component '{name}' not found in category '{category}'.");

        if (!Directory.Exists(resolvedDir))
            Directory.CreateDirectory(resolvedDir);

        // The file name comes from the component, so the caller controls only the folder.
        var outputPath = Path.Combine(resolvedDir, component.FileName);
        var result = await extractionService.ExtractComponentAsync(
            component, session, outputPath, asDelete: false, cancellationToken);

        // FileChanged simply mirrors Success here, and OutputPath is set only on success.
        return new ExtractOperationResult
        {
            ComponentName = name,
            Success = result.Success,
            FileChanged = result.Success,
            OutputPath = result.Success ? outputPath : null,
            Message = result.Success ? $"Extracted to '{outputPath}'." : result.Message
        };
    }

    /// <summary>
    /// Turns the caller's names into components, or fetches the whole category from the database
    /// when names is null or empty, so an empty list is treated the same as an omitted one.
    /// </summary>
    private async Task<List<SqlComponent>> ResolveComponentsAsync(
        string category,
        List<string>? names,
        EldeTia.Foundation.Database.Interfaces.IDatabaseSession session,
        CancellationToken cancellationToken)
    {
        if (names is not null && names.Count > 0)
        {
            var components = new List<SqlComponent>();

            // Names are looked up one at a time in the order given; the first unknown name throws,
            // and a repeated name is looked up and added again.
            foreach (var name in names)
            {
                var component = await queryService.FindComponentAsync(category, name, session, cancellationToken)
                        ?? throw new McpException(
                            $"Component '{name}' not found in category '{category}' (checked workspace and database).");
                components.Add(component);
            }

            return components;
        }

        var allComponents = await queryService.GetComponentsFromDatabaseAsync(category, session, cancellationToken);
        // An empty category raises an error instead of returning an empty result, so both branches
        // return at least one component.
        if (allComponents.Count == 0)
            throw new McpException($"No components found in category '{category}'.");
        return allComponents;
    }

    /// <summary>
    /// Resolves <paramref name="outputDirectory"/> against <paramref name="workspaceRoot"/> and
    /// returns its full path. Throws when the resolved path escapes the workspace root — defends
    /// against an MCP caller writing scripts arbitrarily anywhere on disk.
    /// </summary>
    private static string ResolveAndValidateWorkspacePath(string workspaceRoot, string outputDirectory)
    {
        if (string.IsNullOrWhiteSpace(outputDirectory))
            throw new McpException("Output directory is required.");

        // Trailing separators are removed from both the root and the candidate so the two compare
        // in the same form, for example '/ws/' becomes '/ws'.
        var fullRoot = Path.GetFullPath(workspaceRoot).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // A rooted value is taken as given and must itself land inside the root; a relative value
        // is joined to the root.
        var candidate = Path.IsPathRooted(outputDirectory)
            ? outputDirectory
            : Path.Combine(fullRoot, outputDirectory);

        string resolved;
        try
        {
            resolved = Path.GetFullPath(candidate).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex)
        {
            // GetFullPath can throw for malformed paths, and its message is passed back inside an
            // McpException.
            throw new McpException($"Invalid output directory '{outputDirectory}': {ex.Message}");
        }

        // The added separator stops sibling folders from passing the prefix test: with root '/ws',
        // '/ws2/out' fails, and '/ws/../other' resolves to '/other' and fails too.
        var withTrailing = fullRoot + Path.DirectorySeparatorChar;

        if (!string.Equals(resolved, fullRoot, StringComparison.OrdinalIgnoreCase) &&
            !resolved.StartsWith(withTrailing, StringComparison.OrdinalIgnoreCase))
            throw new McpException(
                $"Output directory must resolve inside the workspace ('{fullRoot}'). Got '{resolved}'.");

        return resolved;
    }
}
