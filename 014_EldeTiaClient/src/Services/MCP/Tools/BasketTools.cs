/*
 * Exposes the working deployment basket to MCP clients as a read-only listing, a single
 * add/remove/empty entry point, and an import from a task tracker attachment. The listing reads
 * the basket service's collection directly and builds paths from the current workspace. Every
 * write first passes the component-authoring write guard and reads the current workspace before
 * any change. Add and remove look the component up through the query service, so basket checks use
 * the component's own category and file name rather than the caller's text. Requests that change
 * nothing still succeed, and ItemsAffected reports 0.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Utils;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// MCP tools for inspecting and modifying the working basket.
/// </summary>
[McpServerToolType]
public sealed class BasketTools
{
    private readonly IBasketService _basketService;
    private readonly IComponentQueryService _queryService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;
    private readonly IActivityService _activityService;
    private readonly IActiveTaskService _activeTaskService;

    /// <summary>
    /// Initializes a new instance of <see cref="BasketTools"/>.
    /// </summary>
    public BasketTools(
        IBasketService basketService,
        IComponentQueryService queryService,
        IWorkspaceService workspaceService,
        IWorkspaceUserSettingsService workspaceUserSettingsService,
        IActivityService activityService,
        IActiveTaskService activeTaskService)
    {
        // Missing dependencies fail here, when the tool type is constructed, rather than later
        // inside a tool call.
        ArgumentNullException.ThrowIfNull(basketService);
        ArgumentNullException.ThrowIfNull(queryService);
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(workspaceUserSettingsService);
        ArgumentNullException.ThrowIfNull(activityService);
        ArgumentNullException.ThrowIfNull(activeTaskService);
        _basketService = basketService;
        _queryService = queryService;
        _workspaceService = workspaceService;
        _workspaceUserSettingsService = workspaceUserSettingsService;
        _activityService = activityService;
        _activeTaskService = activeTaskService;
    }
    
    /// <summary>
    /// Returns the components currently staged in the deployment basket.
    /// </summary>
    [McpServerTool(Name = "get_basket", ReadOnly = true)]
    [Description("Returns the components currently staged in the deployment basket.")]
    public List<ComponentInfo> GetBasket()
    {
        // Paths come from whichever workspace is current when the tool runs, so the same basket
        // entry can report a different FullPath after the workspace changes.
        var workspace = _workspaceService.RequireCurrent;
        var componentPath = workspace.WorkspaceConfiguration.ComponentPath;
        var projectDir = workspace.ProjectDirectory.FullName;
        var results = new List<ComponentInfo>();

        foreach (var item in _basketService.BasketModel.BasketCollection)
        {
            // Worked example: category "Views" and file "dbo.MyView.sql" give relative
            // "Views/dbo.MyView.sql". FullPath prefixes the project directory and component path,
            // and backslashes become forward slashes so clients see one separator style.
            var relative = Path.Combine(item.Category, item.FileName).Replace("\\", "/");
            var fullPath = Path.Combine(projectDir, componentPath, relative).Replace("\\", "/");
            // Only basket membership is known here, so HasDraft and Status are fixed values rather
            // than lookups. Name drops only the last extension, so "dbo.MyView.sql" becomes
            // "dbo.MyView".
            results.Add(new ComponentInfo
            {
                Category = item.Category,
                Name = Path.GetFileNameWithoutExtension(item.FileName),
                RelativeFileName = relative,
                FullPath = fullPath,
                IsInBasket = true,
                HasDraft = false,
                Status = ComponentStatus.Unchanged,
            });
        }

        return results;
    }
    
    /// <summary>
    /// Modifies the deployment basket: <c>add</c> stages a component, <c>remove</c> takes one out,
    /// <c>empty</c> clears the whole basket.
    /// </summary>
    [McpServerTool(Name = "update_basket")]
    [Description("Modifies the deployment basket. action='add' stages a component (requires category and name). action='remove' takes a component out of the basket (requires category and name). action='empty' clears the basket (category and name are ignored). Always returns Success=true; Message describes what happened and ItemsAffected reports how many entries changed.")]
    public BasketOperationResult UpdateBasket(
        [Description("Action to perform: 'add', 'remove', or 'empty'.")] string action,
        [Description("Component category (required for 'add' and 'remove').")] string? category = null,
        [Description("Component name (required for 'add' and 'remove').")] string? name = null)
    {
        // The guard runs before the action is parsed, so a caller without write access is refused
        // even when the action is invalid.
        WriteOperationGuard.RequireWriteAccess(_workspaceUserSettingsService, MCPToolCategory.ComponentAuthoring);
        // The value is discarded because the property is read only for its effect, before any
        // action runs.
        _ = _workspaceService.RequireCurrent;
        
        // The action is trimmed and lower-cased, so " Add " selects add. A null action reaches the
        // default arm, and the message then shows it as ''. Category and name are validated only
        // inside the add and remove arms, so empty ignores them.
        return action?.Trim().ToLowerInvariant() switch
        {
            "add" => AddCore(RequireComponentArgs(category, name, "add")),
            "remove" => RemoveCore(RequireComponentArgs(category, name, "remove")),
            "empty" => EmptyCore(),
            _ => throw new McpException($"Invalid action '{action}'. Expected 'add', 'remove', or 'empty'."),
        };
    }

    /// <summary>
    /// A whitespace-only value counts as missing. Values that pass are returned untrimmed.
    /// </summary>
    private static (string Category, string Name) RequireComponentArgs(string? category, string? name, string action)
    {
        if (string.IsNullOrWhiteSpace(category))
            throw new McpException($"Action '{action}' requires 'category'.");
        if (string.IsNullOrWhiteSpace(name))
            throw new McpException($"Action '{action}' requires 'name'.");
        return (category, name);
    }

    private BasketOperationResult AddCore((string Category, string Name) args)
    {
        // An unknown component is an error, but a component that is already staged is a success
        // with ItemsAffected 0. ComponentName echoes the caller's name, not the resolved one.
        var component = _queryService.FindComponent(args.Category, args.Name)
                        ?? throw new McpException($"Component '{args.Name}' not found in category '{args.Category}'.");

        if (_basketService.IsComponentInBasket(component.Category, component.FileName))
        {
            return new BasketOperationResult
            {
                Success = true,
                Message = $"Component '{args.Name}' was already in the basket.",
                ComponentName = args.Name,
                ItemsAffected = 0,
            };
        }

        _basketService.AddComponent(component.Category, component.FileName);
        return new BasketOperationResult
        {
            Success = true,
            Message = $"Component '{args.Name}' added to basket.",
            ComponentName = args.Name,
            ItemsAffected = 1,
        };
    }

    private BasketOperationResult RemoveCore((string Category, string Name) args)
    {
        // The component must still resolve through the query service. A basket entry whose
        // component no longer resolves raises not-found here and can only go through the empty
        // action.
        var component = _queryService.FindComponent(args.Category, args.Name)
                        ?? throw new McpException($"Component '{args.Name}' not found in category '{args.Category}'.");

        if (!_basketService.IsComponentInBasket(component.Category, component.FileName))
        {
            return new BasketOperationResult
            {
                Success = true,
                Message = $"Component '{args.Name}' was not in the basket.",
                ComponentName = args.Name,
                ItemsAffected = 0,
            };
        }

        _basketService.RemoveComponent(component.Category, component.FileName);
        return new BasketOperationResult
        {
            Success = true,
            Message = $"Component '{args.Name}' removed from basket.",
            ComponentName = args.Name,
            ItemsAffected = 1,
        };
    }

    private BasketOperationResult EmptyCore()
    {
        var collection = _basketService.BasketModel.BasketCollection;
        if (collection.Count == 0)
        {
            return new BasketOperationResult
            {
                Success = true,
                Message = "Basket was already empty.",
                ItemsAffected = 0,
            };
        }

        // The count is taken before Clear because it reads 0 afterwards. For example, 3 staged
        // items give ItemsAffected 3. The collection is cleared directly, and SaveBasket is then
        // called explicitly.
        var removed = collection.Count;
        collection.Clear();
        _basketService.SaveBasket();
        return new BasketOperationResult
        {
            Success = true,
            Message = $"Removed {removed} component(s) from the basket.",
            ItemsAffected = removed,
        };
    }
    
    /// <summary>
    /// Imports a basket from a task's basket.xml attachment and adds each item to the current basket.
    /// </summary>
    [McpServerTool(Name = "import_basket_from_task")]
    [Description(
        "Imports the deployment basket from a task's 'basket.xml' attachment. Each item " +
        "in the attachment is added to the current basket (duplicates are skipped). " +
        "Requires a connected task tracker (Jira or Azure DevOps). " +
        "If 'taskId' is omitted, the workspace's current active task is used (resolved " +
        "from the current branch's stored association or auto-detected from its name). " +
        "Throws when omitted and no current task is set.")]
    public async Task<BasketOperationResult> ImportBasketFromTask(
        [Description("Task identifier (e.g. a Jira issue key like 'PROJ-123' or an Azure DevOps work item ID). Optional — defaults to the workspace's current active task.")]
        string? taskId = null)
    {
        // The task id is resolved before the write guard, so a missing task id is reported even to
        // a caller without write access.
        var resolvedTaskId = ResolveTaskId(taskId);
        WriteOperationGuard.RequireWriteAccess(_workspaceUserSettingsService, MCPToolCategory.ComponentAuthoring);
        _ = _workspaceService.RequireCurrent;

        // A null session means no tracker is connected. That check fails before any attachment
        // fetch.
        var session = _activityService.ActivitySession
                      ?? throw new McpException("No task tracker is connected. Ask the user to connect Jira or Azure DevOps in EldeTia.");

        // The attachment is looked up by the fixed name "basket.xml". Null, empty and
        // whitespace-only content all produce the same not-found error.
        var xmlContent = await session.GetWorkItemAttachmentContent(resolvedTaskId, "basket.xml");
        if (string.IsNullOrWhiteSpace(xmlContent))
            throw new McpException($"No basket attachment found on {session.TaskTrackingLabel} '{resolvedTaskId}' " +
                                   "(looked for attachment 'basket.xml').");

        Basket basket;
        try
        {
            // Any parse failure is rethrown as McpException carrying only the inner message, so
            // the client receives a tool error instead of a raw exception.
            basket = XmlUtils.DeserializeFromString<Basket>(xmlContent, null, null);
        }
        catch (Exception ex)
        {
            throw new McpException($"Failed to parse basket XML: {ex.Message}");
        }

        var added = 0;
        foreach (var item in basket.Items)
        {
            // Entries missing a category or file name are skipped without an error and are not
            // counted as added.
            if (string.IsNullOrEmpty(item.Category) || string.IsNullOrEmpty(item.FileName))
                continue;
            if (_basketService.IsComponentInBasket(item.Category, item.FileName))
                continue;

            _basketService.AddComponent(item.Category, item.FileName);
            added++;
        }

        // The "already in basket" figure is total minus added, so it also counts entries skipped
        // for a blank field. For example, 5 items with 2 added and 1 blank report 3 already in
        // basket.
        return new BasketOperationResult
        {
            Success = true,
            Message = $"Imported {added} component(s) from {session.TaskTrackingLabel} '{resolvedTaskId}' " +
                      $"({basket.Items.Count} total in attachment, {basket.Items.Count - added} already in basket).",
            ItemsAffected = added,
        };
    }

    private string ResolveTaskId(string? explicitTaskId)
    {
        // An explicit id is trimmed, and a whitespace-only id falls through to the active task.
        // The active task id is returned untrimmed, and the method throws when neither yields a
        // value.
        if (!string.IsNullOrWhiteSpace(explicitTaskId))
            return explicitTaskId.Trim();

        var current = _activeTaskService.CurrentTaskId;
        if (!string.IsNullOrWhiteSpace(current))
            return current;

        throw new McpException(
            "No task ID was provided and no active task is set for the current branch. "
            + "Pass 'taskId' explicitly, or have the user set a task via the status bar.");
    }
}
