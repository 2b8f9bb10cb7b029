/*
 * Read-only MCP tools over the component cache, the workspace files and pending drafts. Listing
 * reads either the LiteDB cache alone or, when a connection is given, one database category
 * reconciled against the cache. Every listing candidate passes through one helper that applies the
 * query filter and fills the basket and draft flags. The content and metadata tools resolve a
 * single component through the query service, then read the workspace file, the draft service, or
 * cached fields. Workspace info combines the current workspace with the template service's
 * category lists.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Templates.Services;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// MCP tools for querying extracted SQL components and their drafts.
/// </summary>
[McpServerToolType]
public sealed class ComponentTools
{
    private readonly IWorkspaceService _workspaceService;
    private readonly ILiteDbService _liteDbService;
    private readonly IBasketService _basketService;
    private readonly ITemplateService _templateService;
    private readonly IComponentQueryService _queryService;
    private readonly IComponentDraftService _draftService;
    private readonly MCPSessionManager _sessionManager;

    /// <summary>
    /// Initializes a new instance of <see cref="ComponentTools"/>.
    /// </summary>
    public ComponentTools(
        IWorkspaceService workspaceService,
        ILiteDbService liteDbService,
        IBasketService basketService,
        ITemplateService templateService,
        IComponentQueryService queryService,
        IComponentDraftService draftService,
        MCPSessionManager sessionManager)
    {
        _workspaceService = workspaceService;
        _liteDbService = liteDbService;
        _basketService = basketService;
        _templateService = templateService;
        _queryService = queryService;
        _draftService = draftService;
        _sessionManager = sessionManager;
    }

    /// <summary>
    /// Lists SQL components in the current workspace, optionally filtering by category and
    /// searching by name or (optionally) file content. Stops collecting once
    /// <paramref name="maxResults"/> matches are found to keep responses small.
    /// </summary>
    /// <remarks>
    /// <paramref name="query"/> matches against the component's <c>Name</c> and
    /// <c>FileName</c>; <paramref name="searchContent"/> also matches the SQL body.
    /// When <paramref name="connection"/> is supplied, the listing is read from the
    /// database and reconciled against the cache: components missing from the cache come
    /// back as <see cref="ComponentStatus.New"/>, cached components missing from the
    /// database as <see cref="ComponentStatus.Deleted"/>. Without it, the cache is returned.
    /// </remarks>
    [McpServerTool(Name = "list_components", ReadOnly = true)]
    [Description(
        "Lists SQL components in the current workspace, with optional filtering and search. " +
        "Omit query to list every component (filtered by category if provided). " +
        "Provide query to match component name (and file name); set searchContent=true to also match against the SQL body. " +
        "Results are capped by maxResults; the search stops as soon as the cap is reached. " +
        "Pass 'connection' to query the live database for authoritative results (requires 'category'); without it, returns the workspace cache which may be stale.")]
    public async Task<List<ComponentInfo>> ListComponents(
        [Description("Optional search query to match against component names. Omit to list everything.")] string? query = null,
        [Description("Optional category to restrict to (e.g. 'Tables', 'Views'). Required when 'connection' is provided.")] string? category = null,
        [Description("When true (and query is provided), also searches within SQL file content. Defaults to false. Skipped for components not yet extracted to disk.")] bool searchContent = false,
        [Description("Maximum number of matches to return. Defaults to 200. Search stops as soon as the cap is reached.")] int maxResults = 200,
        [Description("Optional saved-connection name. When provided, queries the live database for authoritative results; without it, returns the workspace cache (may be stale). Use list_saved_connections to discover names.")] string? connection = null,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative cap is reset to the default of 200 rather than returning nothing.
        if (maxResults <= 0)
            maxResults = 200;

        var workspace = _workspaceService.RequireCurrent;
        var componentPath = workspace.WorkspaceConfiguration.ComponentPath;
        var projectDir = workspace.ProjectDirectory.FullName;

        // IsNullOrEmpty treats a whitespace-only query as a real query, which matches names
        // containing spaces. The lowered copy is made once for name matching, while the original
        // text is kept for the case-insensitive content search. query! is passed along even when
        // null, but the helper reads it only when hasQuery is true.
        var hasQuery = !string.IsNullOrEmpty(query);
        var lowerQuery = hasQuery ? query!.ToLowerInvariant() : null;
        var results = new List<ComponentInfo>();

        // Database path — reads the category from the database and reconciles
        // the result against the cache, yielding Added / Deleted status.
        if (!string.IsNullOrWhiteSpace(connection))
        {
            // The database is queried one category at a time, so a category is required. The error
            // lists the case-insensitive, deduplicated and sorted union of data and object
            // categories, shortened after 10. For example, 14 categories show 10 names followed by
            // ", …and 4 more".
            if (string.IsNullOrWhiteSpace(category))
            {
                var available = _templateService.DataComponentCategories
                    .Concat(_templateService.ObjectComponentCategories)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var preview = available.Count <= 10
                    ? string.Join(", ", available)
                    : string.Join(", ", available.Take(10)) + $", …and {available.Count - 10} more";
                
                throw new McpException("The 'category' parameter is required when 'connection' is provided. Available: " + preview);
            }

            var session = _sessionManager.RequireSession(connection);
            var dbList = await _queryService.GetComponentsFromDatabaseAsync(category, session, cancellationToken);

            // Snapshot the cache by name.
            var cacheByName = new Dictionary<string, SqlComponent>(StringComparer.OrdinalIgnoreCase);
            // Cached components are keyed by name ignoring case. If two share a name, the later
            // one overwrites the earlier.
            await foreach (var cachedComponent in _liteDbService.GetComponents(category, cancellationToken))
                cacheByName[cachedComponent.Name] = cachedComponent;

            // Walk the DB rows first: filter + emit Unchanged for cached matches, Added otherwise.
            var seenInDb = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The cap counts matches, not rows examined, and is checked before each row. Database
            // rows are walked first, so a full result set can leave no room for Deleted entries.
            foreach (var dbRow in dbList)
            {
                if (results.Count >= maxResults)
                    break;
                seenInDb.Add(dbRow.Name);

                var hit = cacheByName.TryGetValue(dbRow.Name, out var cacheRow);
                // When a cached copy exists it is used as the source, so Id, RelativeFileName and
                // the draft lookup come from the cache. Unchanged means the component is present
                // in both places; the contents are not compared.
                var source = hit ? cacheRow! : dbRow;
                var status = hit ? ComponentStatus.Unchanged : ComponentStatus.New;

                var info = await TryBuildInfoAsync(source, status, hasQuery, lowerQuery, query!, searchContent, projectDir, componentPath, cancellationToken);
                if (info is not null)
                    results.Add(info);
            }

            // Walk any cached components missing from the DB → Deleted.
            foreach (var kv in cacheByName)
            {
                if (results.Count >= maxResults)
                    break;
                // Cached names never seen in the database are reported as Deleted. If the first
                // loop stopped at the cap, this loop also stops immediately.
                if (seenInDb.Contains(kv.Key))
                    continue;
                var info = await TryBuildInfoAsync(kv.Value, ComponentStatus.Deleted, hasQuery, lowerQuery, query!, searchContent, projectDir, componentPath, cancellationToken);
                if (info is not null)
                    results.Add(info);
            }
        }
        else
        {
            // Cache-only fallback. No status signal — the cache reflects last refresh.
            var enumerable = category != null
                ? _liteDbService.GetComponents(category, cancellationToken)
                : _liteDbService.GetComponents(cancellationToken);

            await foreach (var component in enumerable.WithCancellation(cancellationToken))
            {
                if (results.Count >= maxResults)
                    break;

                // Without a connection there is no reconciliation, so every result is marked
                // Unchanged.
                var info = await TryBuildInfoAsync(component, ComponentStatus.Unchanged, hasQuery, lowerQuery, query!, searchContent, projectDir, componentPath, cancellationToken);
                if (info is not null)
                    results.Add(info);
            }
        }

        return results;
    }

    /// <summary>
    /// Returns null when a query is given and nothing matches; otherwise it builds the info record.
    /// For example, query "Order" is lowered to "order" and matches the name "dbo.Orders".
    /// </summary>
    private async Task<ComponentInfo?> TryBuildInfoAsync(
        SqlComponent c,
        ComponentStatus status,
        bool hasQuery,
        string? lowerQuery,
        string originalQuery,
        bool searchContent,
        string projectDir,
        string componentPath,
        CancellationToken cancellationToken)
    {
        var fullPath = Path.Combine(projectDir, componentPath, c.RelativeFileName);

        if (hasQuery)
        {
            var nameMatch = c.Name.ToLowerInvariant().Contains(lowerQuery!)
                            || c.FileName.ToLowerInvariant().Contains(lowerQuery!);

            var contentMatch = false;
            // The file is read only when name matching failed, content search was requested and
            // the file exists. A component not yet on disk can therefore match only by name or
            // file name.
            if (!nameMatch && searchContent && File.Exists(fullPath))
            {
                var body = await File.ReadAllTextAsync(fullPath, cancellationToken);
                contentMatch = body.Contains(originalQuery, StringComparison.OrdinalIgnoreCase);
            }

            if (!nameMatch && !contentMatch)
                return null;
        }

        // HasDraft is the presence of draft metadata for the component's Id. IsInBasket is checked
        // by category and file name.
        var metadata = _liteDbService.GetDraftMetadata(c.Id);
        var hasDraft = metadata is not null;

        return new ComponentInfo
        {
            Category = c.Category,
            Name = c.Name,
            RelativeFileName = c.RelativeFileName,
            FullPath = fullPath.Replace("\\", "/"),
            IsInBasket = _basketService.IsComponentInBasket(c.Category, c.FileName),
            HasDraft = hasDraft,
            Status = status,
        };
    }

    /// <summary>
    /// Returns the full SQL script for a component — either the committed workspace copy or
    /// the pending-draft copy when <paramref name="source"/> is <c>draft</c>.
    /// </summary>
    [McpServerTool(Name = "get_component_content", ReadOnly = true)]
    [Description(
        "Returns the full SQL script for a component. Choose which copy via 'source':\n" +
        "  source='workspace' (default) — returns the committed workspace copy.\n" +
        "  source='draft'                — returns the pending-draft copy (the proposed change that hasn't been applied yet).\n" +
        "Throws when the requested copy doesn't exist (e.g. asking for a draft when none is pending).")]
    public async Task<string> GetComponentContent(
        [Description("The component category (e.g. 'Tables', 'Views').")] string category,
        [Description("The component name.")] string name,
        [Description("Which copy to read: 'workspace' (default) or 'draft'.")] string source = "workspace",
        CancellationToken cancellationToken = default)
    {
        var workspace = _workspaceService.RequireCurrent;
        // The component is resolved before the source is checked, so an unknown component is
        // reported even when the source is invalid. An explicit null source reaches the default
        // arm; the "workspace" default applies only when the argument is omitted.
        var component = FindComponent(category, name);

        switch (source?.Trim().ToLowerInvariant())
        {
            case "workspace":
            {
                var componentPath = workspace.WorkspaceConfiguration.ComponentPath;
                var filePath = Path.Combine(workspace.ProjectDirectory.FullName, componentPath, component.RelativeFileName);
                // A missing workspace file raises an error that includes the full path that was
                // tried.
                if (!File.Exists(filePath))
                    throw new McpException($"Component file not found at '{filePath}'.");
                
                return await File.ReadAllTextAsync(filePath, cancellationToken);
            }
            case "draft":
            {
                // This is the same draft root layout that compare_component uses.
                var draftRoot = Path.Combine(workspace.ApplicationDataDirectory, "Drafts", "components");
                return await _draftService.GetDraftContentAsync(component, draftRoot, cancellationToken);
            }
            default:
                throw new McpException($"Invalid source '{source}'. Expected 'workspace' or 'draft'.");
        }
    }

    /// <summary>
    /// Returns LiteDB-cached metadata for a single component (extraction stamp, database status,
    /// template name, basket and draft flags).
    /// </summary>
    [McpServerTool(Name = "get_component_metadata", ReadOnly = true)]
    [Description(
        "Returns a component's metadata: when and where it was last extracted, its database status, "
        + "template, and whether it has a pending draft or is in the deployment basket.")]
    public ComponentMetadata GetComponentMetadata(
        [Description("The component category (e.g. 'Tables', 'Views').")] string category,
        [Description("The component name.")] string name)
    {
        _ = _workspaceService.RequireCurrent;
        // All the fields below come from the cached component record. No database session is
        // involved.
        var component = FindComponent(category, name);
        var metadata = _liteDbService.GetDraftMetadata(component.Id);
        var hasDraft = metadata is not null;

        return new ComponentMetadata
        {
            Category = component.Category,
            Name = component.Name,
            RelativeFileName = component.RelativeFileName,
            ExtractedDate = component.ExtractedDate,
            ExtractedFrom = component.ExtractedFrom,
            DatabaseStatus = MapDatabaseStatus(component.DatabaseStatus),
            TemplateName = component.TemplateName,
            IsInBasket = _basketService.IsComponentInBasket(component.Category, component.FileName),
            HasDraft = hasDraft,
        };
    }

    /// <summary>
    /// Describes the currently open workspace — name, on-disk location, component path,
    /// version-control state, and the component categories it exposes.
    /// </summary>
    [McpServerTool(Name = "get_workspace_info", ReadOnly = true)]
    [Description(
        "Returns the currently open workspace — its name, on-disk location, relative component path, "
        + "whether it's under git, and the component categories it exposes (e.g. 'Tables', 'Views', 'Procedures'). "
        + "Call this first in a conversation to confirm which workspace the agent is operating against "
        + "and what categories are available.")]
    public WorkspaceInfo GetWorkspaceInfo()
    {
        var workspace = _workspaceService.RequireCurrent;

        // Snapshot the category union (data + object) from the template service.
        var categories = _templateService.DataComponentCategories
            .Concat(_templateService.ObjectComponentCategories)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c)
            .ToList();

        return new WorkspaceInfo
        {
            Name = workspace.Name,
            ProjectDirectory = workspace.ProjectDirectory.FullName.Replace("\\", "/"),
            ComponentPath = workspace.WorkspaceConfiguration.ComponentPath,
            IsGitRepository = Directory.Exists(Path.Combine(workspace.ProjectDirectory.FullName, ".git")),
            Categories = categories,
        };
    }
    
    /// <summary>
    /// This is the shared lookup for the single-component tools, so all of them report the same
    /// not-found message.
    /// </summary>
    private SqlComponent FindComponent(string category, string name)
        => _queryService.FindComponent(category, name)
           ?? throw new McpException($"Component '{name}' not found in category '{category}'.");

    /// <summary>
    /// Matching ignores case. "Clean" and "InSync" map to InSync, "NotFound" and "Missing" map to
    /// Missing, and null or any other text maps to Unknown.
    /// </summary>
    private static DatabaseStatus MapDatabaseStatus(string? status)
        => status?.ToLowerInvariant() switch
        {
            "clean" or "insync" => DatabaseStatus.InSync,
            "modified" => DatabaseStatus.Modified,
            "notfound" or "missing" => DatabaseStatus.Missing,
            "new" => DatabaseStatus.New,
            _ => DatabaseStatus.Unknown,
        };
}
