/*
 * Answers dependency questions about one component for MCP clients. The target is first located
 * through the query service, using the session for the requested connection. In forward mode its
 * own dependencies are returned directly. In reverse mode, components from the LiteDB index are
 * enumerated and each one's dependencies are analysed to find those that name the target. The
 * reverse walk is capped by a scan limit and reports how many candidates it inspected and whether
 * it stopped early.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Repository.LiteDB;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// MCP tools for resolving component relationships.
/// </summary>
[McpServerToolType]
public sealed class DependencyTools
{
    private readonly IComponentDependencyService _dependencyService;
    private readonly IComponentQueryService _queryService;
    /// <summary>
    /// Supplies the candidates for reverse scans, either from every category or from the target's
    /// category only.
    /// </summary>
    private readonly ILiteDbService _liteDbService;
    private readonly MCPSessionManager _sessionManager;

    /// <summary>
    /// Initialises a new instance of the <see cref="DependencyTools"/> class.
    /// </summary>
    /// <param name="dependencyService">Service for dependency analysis.</param>
    /// <param name="queryService">Service for component lookup.</param>
    /// <param name="liteDbService">Component index used to enumerate candidates for reverse lookups.</param>
    /// <param name="sessionManager">Connection-aware accessor for the live database session.</param>
    public DependencyTools(IComponentDependencyService dependencyService, IComponentQueryService queryService, ILiteDbService liteDbService, MCPSessionManager sessionManager)
    {
        _dependencyService = dependencyService;
        _queryService = queryService;
        _liteDbService = liteDbService;
        _sessionManager = sessionManager;
    }

    /// <summary>
    /// Direction is trimmed and matched case-insensitively, and null means forward. Any other value
    /// throws, but only after the target lookup, so a missing component is reported before a bad
    /// direction.
    /// </summary>
    [McpServerTool(Name = "get_dependencies", ReadOnly = true)]
    [Description(
        "Lists components related to the given target by direct dependency. direction='forward' (default) lists components the target refers to. " +
        "direction='reverse' lists components that refer to the target — answers 'what would break if I changed this?'. Reverse scans by default look only inside the target's own category (fast); set scanAllCategories=true to search the whole workspace (slower — one dependency analysis per candidate). Reverse results report Scanned (candidates inspected) and Truncated (true when stopped at maxScan; results may be incomplete).")]
    public async Task<DependencyResult> GetDependencies(
        [Description("The component category (e.g. 'Tables', 'Views').")] string category,
        [Description("The component name.")] string name,
        [Description("Direction of the dependency lookup: 'forward' (default) or 'reverse'.")] string direction = "forward",
        [Description("For direction='reverse' only: when true, scan every category. When false (default), scan only the target's own category.")] bool scanAllCategories = false,
        [Description("For direction='reverse' only: maximum candidates to inspect. Keeps cost bounded on large workspaces. Defaults to 500.")] int maxScan = 500,
        [Description("Saved-connection name to run against. Use list_saved_connections to discover names.")] string? connection = null,
        CancellationToken cancellationToken = default)
    {
        var normalizedDirection = (direction ?? "forward").Trim().ToLowerInvariant();
        // The session obtained here is reused for the target lookup and for every per-candidate
        // analysis in the reverse walk.
        var session = _sessionManager.RequireSession(connection);

        var target = await _queryService.FindComponentAsync(category, name, session, cancellationToken)
            ?? throw new McpException($"Component '{name}' not found in category '{category}'.");

        if (normalizedDirection == "forward")
        {
            var forward = await _dependencyService.GetDependenciesAsync(target, session, cancellationToken);
            return new DependencyResult { Direction = "forward", Items = forward };
        }

        if (normalizedDirection != "reverse")
        {
            throw new McpException($"Invalid direction '{direction}'. Expected 'forward' or 'reverse'.");
        }

        // A zero or negative limit falls back to 500 rather than scanning nothing.
        if (maxScan <= 0)
        {
            maxScan = 500;
        }

        // Reverse: walk the candidate components and keep those whose forward dependencies include the target.
        var candidates = scanAllCategories
            ? _liteDbService.GetComponents(cancellationToken)
            : _liteDbService.GetComponents(category, cancellationToken);
        var matches = new List<DependencyInfo>();
        var scanned = 0;
        var truncated = false;
        await foreach (var candidate in candidates.WithCancellation(cancellationToken))
        {
            // The limit is checked before a candidate is processed, so Truncated is set only when
            // at least one more candidate exists. With maxScan=2 and three other candidates, two
            // are analysed and the third sets Truncated. With exactly two, Truncated stays false.
            if (scanned >= maxScan)
            {
                truncated = true;
                break;
            }

            // The target itself is skipped before counting, so it never uses up part of maxScan
            // and never appears as its own dependent. Category and name are compared ordinally,
            // ignoring case.
            if (string.Equals(candidate.Category, target.Category, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.Name, target.Name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The counter is incremented before analysis, so a candidate whose analysis throws
            // still counts toward Scanned and maxScan.
            scanned++;

            IReadOnlyList<DependencyInfo> deps;
            try
            {
                deps = await _dependencyService.GetDependenciesAsync(candidate, session, cancellationToken);
            }
            catch
            {
                // An exception from one candidate's analysis drops that candidate and the walk
                // moves on to the next.
                continue;
            }

            // A candidate matches when any of its forward dependencies has the target's category
            // and name, ignoring case. The result records the candidate's own identity and file,
            // not the matching dependency entry.
            if (deps.FirstOrDefault(d => string.Equals(d.Category, target.Category, StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.Name, target.Name, StringComparison.OrdinalIgnoreCase)) != null)
            {
                matches.Add(new DependencyInfo
                {
                    Category = candidate.Category,
                    Name = candidate.Name,
                    RelativeFileName = candidate.RelativeFileName
                });
            }
        }

        // Scanned and Truncated are filled only for reverse results; the forward branch leaves
        // them unset.
        return new DependencyResult { Direction = "reverse", Items = matches, Scanned = scanned, Truncated = truncated };
    }
}
