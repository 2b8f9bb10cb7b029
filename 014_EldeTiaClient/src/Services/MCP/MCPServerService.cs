/*
 * Runs a Model Context Protocol server inside the client as a Kestrel web application on a
 * loopback port, rebuilt from workspace settings on every start. StartAsync assembles the host: it
 * adds tool classes per enabled category and copies the application's own service instances into
 * the host's container as singletons, so tools share state with the rest of the app. StartAsync
 * and StopAsync share a one-slot semaphore taken without waiting, so overlapping lifecycle calls
 * fail at once instead of queueing. Status goes out through an observable on each SetStatus call,
 * and an activity observable is driven by UpdateActiveRequestCount with a one-second grace before
 * reporting idle. An application-loaded event can trigger an automatic start.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Common.Interfaces;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Events;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.LicenseManager;
using EldeTia.Repository.LiteDB;
using EldeTia.Templates.Services;
using FluentResults;
using EldeTia.Client.Services.MCP.Tools;
using EldeTia.Client.Services.MCP.TaskTracking;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.VersionControl.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.Services.MCP;

/// <summary>
/// Manages the lifecycle of the MCP (Model Context Protocol) server.
/// The server operates as a Streamable HTTP endpoint at http://127.0.0.1:{port}/mcp.
/// </summary>
public sealed class MCPServerService : IMCPServerService,
    IHandle<ApplicationLoadedEvent>,
    IHandle<ActivitySessionChangedEvent>, IDisposable
{
    /// <summary>
    /// Logger comes from the shared LogManager rather than from dependency injection, so it is
    /// available before the host container exists.
    /// </summary>
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly IPreferencesService _preferencesService;
    private readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;
    private readonly IServiceProvider _appServiceProvider;
    private WebApplication? _host;
    private MCPSessionManager? _sessionManager;
    /// <summary>
    /// Written only through SetStatus; IsRunning reads it without taking the lifecycle lock.
    /// </summary>
    private MCPServerStatus _currentStatus = MCPServerStatus.Stopped;
    /// <summary>
    /// Both subjects are pushed to directly and never completed; Dispose tears them down.
    /// </summary>
    private readonly Subject<MCPServerStatus> _statusSubject = new();
    private readonly Subject<bool> _activitySubject = new();
    /// <summary>
    /// Capacity one, and always acquired with a zero timeout: a second Start or Stop while one is
    /// in progress gets a failed Result rather than blocking.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    /// <summary>
    /// Holds the latest count handed to UpdateActiveRequestCount, which overwrites it rather than
    /// adding to it; IsActive is true for any positive value.
    /// </summary>
    private int _activeRequestCount;
    /// <summary>
    /// The pending one-second idle timer, if any; swapped atomically so that only one caller
    /// cancels and disposes a given source.
    /// </summary>
    private volatile CancellationTokenSource? _inactivityCts;

    public MCPServerService(
        IPreferencesService preferencesService,
        IWorkspaceUserSettingsService workspaceUserSettingsService,
        IServiceProvider appServiceProvider,
        IEventAggregatorService eventAggregatorService)
    {
        // Every dependency is required; a null argument throws before the service subscribes to
        // events.
        ArgumentNullException.ThrowIfNull(preferencesService);
        ArgumentNullException.ThrowIfNull(workspaceUserSettingsService);
        ArgumentNullException.ThrowIfNull(appServiceProvider);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        _preferencesService = preferencesService;
        _workspaceUserSettingsService = workspaceUserSettingsService;
        _appServiceProvider = appServiceProvider;
        // Subscribe to application events so the server can auto-start on load.
        eventAggregatorService.Subscribe(this);
    }

    public bool IsRunning => _currentStatus == MCPServerStatus.Running;
    public bool IsActive => _activeRequestCount > 0;

    /// <summary>
    /// AsObservable hides the Subject, so subscribers can listen but cannot push values.
    /// </summary>
    public IObservable<MCPServerStatus> StatusChanged => _statusSubject.AsObservable();
    public IObservable<bool> ActivityChanged => _activitySubject.AsObservable();

    /// <summary>
    /// Builds, configures and starts a fresh web host; every failure is turned into a failed Result
    /// and an Error status rather than an exception.
    /// </summary>
    public async Task<Result> StartAsync(CancellationToken cancellationToken = default)
    {
        // WaitAsync returns false right away if the lock is held. A token that is already
        // cancelled throws here, outside the try, so the finally never releases a slot that was
        // not taken.
        if (!await _lifecycleLock.WaitAsync(TimeSpan.Zero, cancellationToken))
            return Result.Fail("Another lifecycle operation is already in progress.");

        try
        {
            // Only Running blocks a start; Stopped or Error fall through, so a failed start can
            // simply be retried.
            if (_currentStatus == MCPServerStatus.Running)
                return Result.Fail("MCP server is already running.");

            // Check license gate — MCP requires a usable license.
            if (!License.Instance.IsLicenseUsable())
            {
                _logger.LogWarning("MCP server start blocked — license is not usable (status: {Status})", License.Instance.Status);
                // License rejection also sets Error, even though no host was built.
                SetStatus(MCPServerStatus.Error);
                return Result.Fail(
                    $"MCP server requires a usable license (current status: {License.Instance.Status}). " +
                    "Please renew or install a valid license.");
            }

            var mcpSettings = _workspaceUserSettingsService.Settings.Mcp;
            // Out-of-range ports fall back to 3000, so a configured 80 listens on 3000 while 8080
            // stays 8080.
            var port = ValidatePort(mcpSettings.Port);
            // The API key is ensured before the host exists, so the key is present before any
            // request can arrive.
            ApiKeyManager.EnsureApiKeyExists(_preferencesService);
            _logger.LogInformation("Starting MCP server on 127.0.0.1:{Port}...", port);

            // The slim builder starts with a minimal set of default services, which is why every
            // dependency is registered explicitly below.
            var builder = WebApplication.CreateSlimBuilder();

            builder.WebHost.ConfigureKestrel(options =>
            {
                // Binds only loopback addresses, so the endpoint cannot be reached from other
                // machines.
                options.ListenLocalhost(port);
            });

            // The transport idle timeout and the migration handler share SessionIdleTimeout, so
            // stored sessions and live ones expire on the same seven-day window. ConnectionTools
            // is added whatever the category flags say.
            var mcpBuilder = builder.Services
                .AddMcpServer()
                .WithHttpTransport(opt => opt.IdleTimeout = SessionIdleTimeout)
                .WithTools<ConnectionTools>();

            // The session migration handler persists MCP sessions through the app's LiteDB service.
            var liteDbService = _appServiceProvider.GetService<ILiteDbService>()
                ?? throw new InvalidOperationException(
                    "MCP cannot start: ILiteDbService is not registered in the application's DI container. " +
                    "Required for MCP session persistence.");
            // Registered as a ready-made instance tied to the app's LiteDB service, so session
            // state is written to the application's database rather than to the host.
            builder.Services.AddSingleton<ModelContextProtocol.AspNetCore.ISessionMigrationHandler>(
                new LiteDbMcpSessionMigrationHandler(liteDbService, SessionIdleTimeout));

            // Each category flag adds its own group of tool classes; a disabled category leaves
            // its tools out of the server entirely.
            var categories = _workspaceUserSettingsService.Settings.Mcp.Categories;
            if (categories.Components.Enabled)
                mcpBuilder = mcpBuilder
                    .WithTools<ComponentTools>()
                    .WithTools<ComparisonTools>()
                    .WithTools<DependencyTools>()
                    .WithTools<MetadataTools>();
            if (categories.ComponentAuthoring.Enabled)
                mcpBuilder = mcpBuilder
                    .WithTools<ExtractionTools>()
                    .WithTools<ManagementTools>()
                    .WithTools<DraftTools>()
                    .WithTools<BasketTools>();
            if (categories.DatabaseAccess.Enabled)
                mcpBuilder = mcpBuilder.WithTools<DatabaseTools>();
            if (categories.Deployment.Enabled)
                mcpBuilder = mcpBuilder
                    .WithTools<ExecutionTools>()
                    .WithTools<ReversalScriptTools>()
                    .WithTools<DeploymentFileTools>();
            if (categories.Templates.Enabled)
                mcpBuilder = mcpBuilder.WithTools<TemplateTools>();
            if (categories.TaskTracking.Enabled)
                mcpBuilder = mcpBuilder
                    .WithTools<TaskTrackingCapabilitiesTools>()
                    .WithTools<TaskTrackingMetadataTools>()
                    .WithTools<TaskTrackingCrudTools>()
                    .WithTools<TaskTrackingWorkflowTools>();

            // The preferences instance is shared with the host, presumably for the API key check,
            // which uses the key ensured above.
            builder.Services.AddSingleton<IPreferencesService>(_preferencesService);
            // WithTools does not put the tool types themselves in the container; ReversalScriptTools
            // takes DeploymentFileTools in its constructor, so it is registered here.
            builder.Services.AddSingleton<DeploymentFileTools>();
            // Throws if any required app service is missing; the general catch below turns that
            // into an Error status and a failed Result.
            RegisterEldeTiaServices(builder.Services);

            // These lookups use GetService, so either value may be null; the session manager is
            // handed them as they are, and the settings service is only registered in the host
            // when it was found.
            var databaseService = _appServiceProvider.GetService<IDatabaseService>();
            var workspaceUserSettingsService = _appServiceProvider.GetService<IWorkspaceUserSettingsService>();
            _sessionManager = new MCPSessionManager(databaseService, workspaceUserSettingsService);
            // The same instance is kept in the field so StopAsync can dispose it after the host is
            // gone.
            builder.Services.AddSingleton(_sessionManager);
            if (workspaceUserSettingsService != null)
                builder.Services.AddSingleton(workspaceUserSettingsService);
            // Registering this instance lets components inside the host resolve the service
            // itself, for example to report request activity.
            builder.Services.AddSingleton(this);

            // Middleware runs in the order added: loopback check, then API key check, then
            // activity tracking, all ahead of the MCP endpoint at /mcp.
            var app = builder.Build();
            app.UseMiddleware<LoopbackAuthMiddleware>();
            app.UseMiddleware<ApiKeyAuthMiddleware>();
            app.UseMiddleware<ActivityTrackingMiddleware>();
            app.MapMcp("/mcp");

            // _host is assigned only after the host has started, so a start that throws leaves
            // _host null and StopAsync treats the server as not running.
            await app.StartAsync(cancellationToken);
            _host = app;

            SetStatus(MCPServerStatus.Running);
            _logger.LogInformation("MCP server started successfully on 127.0.0.1:{Port}", port);

            return Result.Ok();
        }
        catch (IOException ioEx) when (ioEx.InnerException is System.Net.Sockets.SocketException)
        {
            _logger.LogError(ioEx, "Port conflict starting MCP server");
            SetStatus(MCPServerStatus.Error);
            return Result.Fail($"Port {_workspaceUserSettingsService.Settings.Mcp.Port} is already in use.");
        }
        catch (System.Net.Sockets.SocketException socketEx)
        {
            _logger.LogError(socketEx, "Socket error starting MCP server");
            SetStatus(MCPServerStatus.Error);
            return Result.Fail($"Port {_workspaceUserSettingsService.Settings.Mcp.Port} is already in use.");
        }
        catch (Exception ex)
        {
            // Any other failure, including a missing required service, is reported with its
            // exception message appended.
            _logger.LogError(ex, "Failed to start MCP server");
            SetStatus(MCPServerStatus.Error);
            return Result.Fail("Failed to start MCP server: " + ex.Message);
        }
        finally
        {
            // Runs on every path past the successful WaitAsync, so each start frees its slot
            // exactly once.
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Stops and disposes the host, then the session manager; the Stopped status is reported even
    /// when stopping throws.
    /// </summary>
    public async Task<Result> StopAsync(CancellationToken cancellationToken = default)
    {
        if (!await _lifecycleLock.WaitAsync(TimeSpan.Zero, cancellationToken))
            return Result.Fail("Another lifecycle operation is already in progress.");

        try
        {
            // With no host there is nothing to stop: after a failed start this returns success and
            // leaves the Error status as it was.
            if (_host == null || _currentStatus == MCPServerStatus.Stopped)
                return Result.Ok();

            _logger.LogInformation("Stopping MCP server...");

            // The host is stopped before it is disposed, so in-flight requests can finish before
            // its services are torn down.
            await _host.StopAsync(cancellationToken);
            await _host.DisposeAsync();
            _host = null;

            _sessionManager?.Dispose();
            _sessionManager = null;
            // Resetting the count to zero clears any stale activity and, after the one-second
            // grace, reports the server as idle.
            UpdateActiveRequestCount(0);

            SetStatus(MCPServerStatus.Stopped);
            _logger.LogInformation("MCP server stopped");

            return Result.Ok();
        }
        catch (Exception ex)
        {
            // On failure the references are still dropped and the status forced to Stopped, so a
            // later StartAsync is not refused as already running.
            _logger.LogError(ex, "Error stopping MCP server");
            _sessionManager?.Dispose();
            _sessionManager = null;
            _host = null;
            SetStatus(MCPServerStatus.Stopped);
            return Result.Fail("Error stopping MCP server: " + ex.Message);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Not atomic: Stop and Start each take the lock separately, so another lifecycle call can run
    /// between them. A failed stop is returned without attempting a start.
    /// </summary>
    public async Task<Result> RestartAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Restarting MCP server...");

        var stopResult = await StopAsync(cancellationToken);
        if (stopResult.IsFailed)
            return stopResult;

        return await StartAsync(cancellationToken);
    }

    /// <summary>
    /// Seven days; used both as the HTTP transport idle timeout and as the lifetime given to the
    /// session migration handler.
    /// </summary>
    private static readonly TimeSpan SessionIdleTimeout = TimeSpan.FromDays(7);

    /// <summary>
    /// Static catalogue of tool names, categories and descriptions, with flags for whether a tool
    /// needs a workspace or a database; GetAvailableTools filters it by category.
    /// </summary>
    private static readonly IReadOnlyList<MCPTool> AllTools = new[]
    {
        // Components
        new MCPTool { Name = "list_components", Category = MCPToolCategory.Components, Description = "Lists or searches SQL components in the active workspace (with optional category filter and content search).", RequiresWorkspace = true },
        new MCPTool { Name = "get_component_content", Category = MCPToolCategory.Components, Description = "Returns the SQL content of a component — workspace copy by default, or pending-draft copy when source='draft'.", RequiresWorkspace = true },
        new MCPTool { Name = "get_component_metadata", Category = MCPToolCategory.Components, Description = "Gets metadata for a specific component.", RequiresWorkspace = true },
        new MCPTool { Name = "get_workspace_info", Category = MCPToolCategory.Components, Description = "Returns information about the active workspace.", RequiresWorkspace = true },
        new MCPTool { Name = "compare_component", Category = MCPToolCategory.Components, Description = "Compares a workspace component against the live database or its pending draft.", RequiresWorkspace = true },
        new MCPTool { Name = "get_dependencies", Category = MCPToolCategory.Components, Description = "Lists components related to a target by direct dependency, in either forward or reverse direction.", RequiresWorkspace = true, RequiresDatabase = true },
        new MCPTool { Name = "metadata_table", Category = MCPToolCategory.Components, Description = "Inspects workspace-configured metadata tables — list/describe/query/search via an action parameter.", RequiresDatabase = true },

        // ComponentAuthoring
        new MCPTool { Name = "extract_components", Category = MCPToolCategory.ComponentAuthoring, Description = "Extracts component scripts from the database — to the workspace, drafts, or any folder inside the workspace; supports CREATE or DROP scripts.", RequiresWorkspace = true, RequiresDatabase = true },
        new MCPTool { Name = "delete_component", Category = MCPToolCategory.ComponentAuthoring, Description = "Deletes a component file from the workspace.", RequiresWorkspace = true },
        new MCPTool { Name = "list_drafts", Category = MCPToolCategory.ComponentAuthoring, Description = "Lists components with pending drafts.", RequiresWorkspace = true },
        new MCPTool { Name = "process_draft", Category = MCPToolCategory.ComponentAuthoring, Description = "Applies or discards pending drafts in a category.", RequiresWorkspace = true },
        new MCPTool { Name = "get_basket", Category = MCPToolCategory.ComponentAuthoring, Description = "Lists all components in the deployment basket.", RequiresWorkspace = true },
        new MCPTool { Name = "update_basket", Category = MCPToolCategory.ComponentAuthoring, Description = "Adds, removes, or empties components in the deployment basket.", RequiresWorkspace = true },
        new MCPTool { Name = "import_basket_from_task", Category = MCPToolCategory.ComponentAuthoring, Description = "Imports the deployment basket from a task's 'basket.xml' attachment. taskId is optional — defaults to the workspace's current active task.", RequiresWorkspace = true },

        // DatabaseAccess
        new MCPTool { Name = "list_saved_connections", Category = MCPToolCategory.DatabaseAccess, Description = "Lists saved database connections." },
        new MCPTool { Name = "get_database_context", Category = MCPToolCategory.DatabaseAccess, Description = "Reports the active database session and connection summary.", RequiresDatabase = true },
        new MCPTool { Name = "get_database_schema", Category = MCPToolCategory.DatabaseAccess, Description = "Gets the database schema overview.", RequiresDatabase = true },
        new MCPTool { Name = "get_table_details", Category = MCPToolCategory.DatabaseAccess, Description = "Gets detailed information about a table.", RequiresDatabase = true },
        new MCPTool { Name = "execute_sql", Category = MCPToolCategory.DatabaseAccess, Description = "Runs ad-hoc SQL — read-only by default (returns rows); set allowWrite=true for committing transactional execution (returns logs/status).", RequiresDatabase = true },

        // Deployment
        new MCPTool { Name = "execute_script", Category = MCPToolCategory.Deployment, Description = "Executes a component script with ROLLBACK or COMMIT mode.", RequiresWorkspace = true, RequiresDatabase = true },
        new MCPTool { Name = "generate_reversal_scripts", Category = MCPToolCategory.Deployment, Description = "Generates reversal SQL for a task's deployment file against a named target database (uses current workspace versions of components). taskId is optional — defaults to the workspace's current active task.", RequiresWorkspace = true, RequiresDatabase = true },
        new MCPTool { Name = "get_deployment_file_storage_info", Category = MCPToolCategory.Deployment, Description = "Returns whether the task's deployment file is stored as a task attachment or in the workspace folder, and the resolved location. taskId is optional — defaults to the workspace's current active task.", RequiresWorkspace = true },
        new MCPTool { Name = "manage_deployment_file", Category = MCPToolCategory.Deployment, Description = "Reads, writes, or summarises a task's deployment file (routes between attachment and workspace storage). taskId is optional — defaults to the workspace's current active task.", RequiresWorkspace = true },

        // Templates
        new MCPTool { Name = "list_templates", Category = MCPToolCategory.Templates, Description = "Lists templates in the workspace with metadata only.", RequiresWorkspace = true },
        new MCPTool { Name = "get_template", Category = MCPToolCategory.Templates, Description = "Returns a template's metadata together with its full XML content.", RequiresWorkspace = true },
        new MCPTool { Name = "get_template_xsd", Category = MCPToolCategory.Templates, Description = "Returns the XSD schema for a template type (DataComponent or ObjectComponent)." },
        new MCPTool { Name = "save_template", Category = MCPToolCategory.Templates, Description = "Creates or updates a template (XSD-validated, path restricted to workspace template directories).", RequiresWorkspace = true },

        // TaskTracking
        new MCPTool { Name = "get_task_tracking_capabilities", Category = MCPToolCategory.TaskTracking, Description = "Returns capabilities of the current task tracking provider." },
        new MCPTool { Name = "get_task_tracking_metadata", Category = MCPToolCategory.TaskTracking, Description = "Returns task tracker metadata — types, statuses, fields, priorities, projects, or link types — selected by 'kind'." },
        new MCPTool { Name = "get_available_transitions", Category = MCPToolCategory.TaskTracking, Description = "Returns valid status transitions for a task." },
        new MCPTool { Name = "get_current_user", Category = MCPToolCategory.TaskTracking, Description = "Returns the currently authenticated task tracker user." },
        new MCPTool { Name = "lookup_user", Category = MCPToolCategory.TaskTracking, Description = "Looks up a task tracker user by name or email." },
        new MCPTool { Name = "run_query", Category = MCPToolCategory.TaskTracking, Description = "Runs a provider-specific query (JQL for Jira, WIQL for Azure Boards)." },
        new MCPTool { Name = "create_task", Category = MCPToolCategory.TaskTracking, Description = "Creates a new tracked task." },
        new MCPTool { Name = "get_task", Category = MCPToolCategory.TaskTracking, Description = "Retrieves a tracked task by identifier." },
        new MCPTool { Name = "search_tasks", Category = MCPToolCategory.TaskTracking, Description = "Searches for tracked tasks matching criteria." },
        new MCPTool { Name = "update_task", Category = MCPToolCategory.TaskTracking, Description = "Updates fields on a tracked task." },
        new MCPTool { Name = "transition_task", Category = MCPToolCategory.TaskTracking, Description = "Transitions a task to a new status." },
        new MCPTool { Name = "manage_task_comments", Category = MCPToolCategory.TaskTracking, Description = "Lists existing comments on a task or posts a new one." },
        new MCPTool { Name = "link_tasks", Category = MCPToolCategory.TaskTracking, Description = "Creates a link between two tracked tasks." },
    };

    /// <summary>Tools belonging to the categories currently enabled in the
    /// workspace MCP settings.</summary>
    public IReadOnlyList<MCPTool> GetAvailableTools()
    {
        // Tool exposure is governed by the enabled category flags.
        var settings = _workspaceUserSettingsService.Settings.Mcp;
        var categories = settings.Categories;
        // ForCategory maps each tool's category to its settings entry; a new list is built on
        // every call, so later setting changes show up on the next call.
        return AllTools.Where(t => categories.ForCategory(t.Category).Enabled).ToList();
    }

    // ── Event subscriptions ────────────────────────────────

    public async void Handle(ApplicationLoadedEvent message)
    {
        // Auto-start is read once, when the application-loaded event arrives.
        if (!_workspaceUserSettingsService.Settings.Mcp.AutoStart)
        {
            _logger.LogInformation("MCP server auto-start is disabled; skipping");
            return;
        }

        _logger.LogInformation("MCP server auto-start is enabled; starting server...");
        try
        {
            // No cancellation token is passed, so the auto-start runs to completion or failure.
            var result = await StartAsync();
            if (result.IsFailed)
                _logger.LogWarning("MCP server auto-start failed: {Errors}", string.Join("; ", result.Errors));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during MCP server auto-start");
        }
    }

    /// <summary>
    /// Logs the task tracking session change; no other state is updated.
    /// </summary>
    public void Handle(ActivitySessionChangedEvent message)
    {
        // A null session means the task tracking connection was dropped; only the log message
        // differs between the two cases.
        var session = message.ActivitySession;

        if (session == null)
        {
            _logger.LogInformation("Task tracking session disconnected; task tracking MCP tools will report unavailable");
            return;
        }

        _logger.LogInformation("Task tracking session changed: {Vendor}; task tracking MCP tools updated",
            session.ActivityVendor);
    }

    /// <summary>Gracefully stops the MCP server during application shutdown.</summary>
    public async Task StopGracefullyAsync()
    {
        // Checked without the lifecycle lock; if a start or stop is in progress, StopAsync itself
        // returns a failed Result, which is ignored here.
        if (!IsRunning)
            return;

        _logger.LogInformation("Application shutting down; stopping MCP server...");
        try
        {
            // StopAsync reports most failures as a Result; the catch only sees exceptions, such as
            // a cancellation thrown before the try.
            await StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during MCP server graceful shutdown");
        }
    }

    /// <summary>
    /// Sets the active request count and drives the activity observable: a positive count emits
    /// true at once, while zero emits false only if the count stays zero for one second.
    /// </summary>
    internal void UpdateActiveRequestCount(int count)
    {
        _activeRequestCount = count;

        // Cancel in-flight grace timer if present
        var pending = Interlocked.Exchange(ref _inactivityCts, null);
        if (pending is not null)
        {
            pending.Cancel();
            pending.Dispose();
        }

        // True is emitted on every positive update, not only on a change from idle.
        if (count > 0)
        {
            _activitySubject.OnNext(true);
            return;
        }

        // Count is 0 — schedule a 1-second grace before declaring inactive
        var cts = new CancellationTokenSource();
        _inactivityCts = cts;
        var token = cts.Token;

        // The continuation runs even when the delay is cancelled, so the token and the current
        // count are rechecked before emitting false.
        Task.Delay(TimeSpan.FromSeconds(1), token).ContinueWith(_ =>
        {
            try
            {
                if (!token.IsCancellationRequested && _activeRequestCount == 0)
                    _activitySubject.OnNext(false);
            }
            finally
            {
                // The field is cleared only if it still holds this timer, so a newer timer set by
                // a later call is not lost.
                Interlocked.CompareExchange(ref _inactivityCts, null, cts);
                cts.Dispose();
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Resolves the application services the MCP tools depend on and
    /// re-registers each as a Singleton in the MCP server's container.
    ///
    /// Fail-fast contract: if any required service can't be resolved, the
    /// MCP server refuses to start with a clear error.
    /// </summary>
    private void RegisterEldeTiaServices(IServiceCollection services)
    {
        // Core workspace services.
        RegisterRequired<IWorkspaceService>(services);
        RegisterRequired<IDatabaseService>(services);
        RegisterRequired<IDatabaseModelService>(services);

        // Tool-specific services.
        RegisterRequired<ITemplateService>(services);
        RegisterRequired<IComponentService>(services);
        RegisterRequired<IBasketService>(services);
        RegisterRequired<IScriptService>(services);
        RegisterRequired<IVersionControlSessionService>(services);
        RegisterRequired<IVisualizerService>(services);
        RegisterRequired<IEventAggregatorService>(services);
        RegisterRequired<INotificationService>(services);
        RegisterRequired<IActivityService>(services);
        RegisterRequired<ILiteDbService>(services);
        RegisterRequired<IDeploymentHistoryQueryService>(services);
        RegisterRequired<IComponentExtractionService>(services);
        RegisterRequired<IComponentQueryService>(services);
        RegisterRequired<IComponentDraftService>(services);
        RegisterRequired<IComponentComparisonService>(services);
        RegisterRequired<IScriptExecutionService>(services);
        RegisterRequired<IComponentDependencyService>(services);
        RegisterRequired<IWorkflowSettingsService>(services);
        RegisterRequired<IDeploymentService>(services);
        RegisterRequired<IActiveTaskService>(services);
        RegisterRequired<IComponentProxyCache>(services);
    }

    /// <summary>
    /// Looks up the instance in the application's provider and registers that same object in the
    /// host, so tools and the app share one instance. A missing service throws, which aborts the
    /// start.
    /// </summary>
    private void RegisterRequired<TService>(IServiceCollection services)
        where TService : class
    {
        var existing = _appServiceProvider.GetService<TService>();
        if (existing is null)
            throw new InvalidOperationException(
                $"MCP cannot start: required service {typeof(TService).Name} is not registered in the " +
                "application's DI container. MCP tools that depend on it would fail at invocation time. " +
                "Ensure the service is registered in Bootstrapper.ConfigureServices.");
        services.AddSingleton(existing);
    }

    /// <summary>
    /// Emits on every call, even when the status does not change, so subscribers can see the same
    /// value twice in a row.
    /// </summary>
    private void SetStatus(MCPServerStatus status)
    {
        _currentStatus = status;
        _statusSubject.OnNext(status);
    }

    private static int ValidatePort(int port)
    {
        // Ports below 1024 and above 65535 are replaced by 3000; for example 80 and 70000 both
        // become 3000.
        if (port < 1024 || port > 65535)
            return 3000;
        return port;
    }

    /// <summary>
    /// Blocks synchronously on stopping and disposing the host, and does not take the lifecycle
    /// lock before doing so.
    /// </summary>
    public void Dispose()
    {
        if (_host != null)
        {
            _host.StopAsync().GetAwaiter().GetResult();
            _host.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _host = null;
        }
        // After this, further status or activity updates would hit disposed subjects, so Dispose
        // is meant to be the last call.
        _statusSubject.Dispose();
        _activitySubject.Dispose();
        _lifecycleLock.Dispose();
    }
}
