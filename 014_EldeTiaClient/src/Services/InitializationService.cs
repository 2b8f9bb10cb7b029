/*
 * Brings up the client's workspace-bound services at application start and picks a version-control
 * backend for the open project. Initialize first loads the basket and starts file-change watching.
 * Then, given a current workspace with an application data directory, it sets up the table schema
 * cache and the Workspace.db repository inside that directory. It then looks in the project
 * directory for a "$tf" folder (TFS, checked first) or a ".git" folder, builds the matching
 * session and stores it on the shared version control session model only when it validates. The
 * two static helpers turn stored settings into the inputs those sessions need, and every failure
 * is logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Workspace;
using EldeTia.Database.Cache;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.Git;
using EldeTia.Repository.LiteDB;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;
using AzureVersionControlSession = EldeTia.Azure.TfsVersionControlSession;
using VersionControlConnection = EldeTia.Foundation.VersionControl.VersionControlConnection;

namespace EldeTia.Client.Services;

/// <summary>
/// Every collaborator arrives through the primary constructor and is copied into a readonly field;
/// Initialize is the only public method.
/// </summary>
public class InitializationService(
    IWorkspaceService workspaceService,
    ILiteDbService repositoryService,
    IVersionControlSessionService versionControlSessionService,
    IEventAggregatorService eventAggregatorService,
    ITableSchemaValidationService tableSchemaValidationService,
    ITableSchemaCacheService tableSchemaCacheService,
    ITemplatePreloadService templatePreloadService,
    IBasketService basketService,
    IActivityService activityService,
    IWorkspaceFileChangeService workspaceFileChangeService,
    IPreferencesService preferencesService,
    ILoggerFactory loggerFactory
) : IInitializationService
{
    private readonly IWorkspaceService _workspaceService = workspaceService;
    private readonly ILiteDbService _repositoryService = repositoryService;
    private readonly IVersionControlSessionService _versionControlSessionService = versionControlSessionService;
    private readonly IEventAggregatorService _eventAggregatorService = eventAggregatorService;
    private readonly ITableSchemaValidationService _tableSchemaValidationService = tableSchemaValidationService;
    private readonly ITableSchemaCacheService _tableSchemaCacheService = tableSchemaCacheService;
    private readonly ITemplatePreloadService _templatePreloadService = templatePreloadService;
    private readonly IBasketService _basketService = basketService;
    private readonly IActivityService _activityService = activityService;
    private readonly IWorkspaceFileChangeService _workspaceFileChangeService = workspaceFileChangeService;
    private readonly IPreferencesService _preferencesService = preferencesService;
    private readonly ILoggerFactory _loggerFactory = loggerFactory;
    /// <summary>
    /// All logging in this class goes through this class logger obtained from LogManager.
    /// </summary>
    private ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Parses a tilde-delimited connection string into key-value pairs.
    /// </summary>
    private static Dictionary<string, string> ParseTfsConnectionString(string connectionString)
    {
        // Keys compare case-insensitively, so "serverurl" and "ServerUrl" land on the same entry
        // and a later duplicate overwrites an earlier one; keys and values are not trimmed.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Null, empty or whitespace input yields an empty dictionary, which makes every later
        // TryGetValue by the caller miss.
        if (string.IsNullOrWhiteSpace(connectionString))
            return result;

        var pairs = connectionString.Split('~');
        foreach (var pair in pairs)
        {
            if (string.IsNullOrWhiteSpace(pair))
                continue;

            // Only the first '=' splits the pair, so "A=b=c" gives key "A" and value "b=c".
            var equalIndex = pair.IndexOf('=');
            // A pair is kept only with a non-empty key and a non-empty value: for
            // "ServerUrl=x~=y~Key=~Flag" only ServerUrl→x survives, because "=y" has '=' at index
            // 0, "Key=" has it as its last character and "Flag" has none (IndexOf returns -1).
            if (equalIndex > 0 && equalIndex < pair.Length - 1)
            {
                var key = pair.Substring(0, equalIndex);
                var value = pair.Substring(equalIndex + 1);
                result[key] = value;
            }
        }

        return result;
    }

    /// <summary>
    /// Maps the persisted <see cref="EldeTia.Client.Contracts.Models.GitExecutionPreferences"/>
    /// onto the engine-level <see cref="GitExecutionOptions"/>. Any null preference is left at the
    /// engine default so adding a new field to the UI doesn't silently reset existing installs.
    /// </summary>
    private static GitExecutionOptions BuildGitExecutionOptions(
        EldeTia.Client.Contracts.Models.GitExecutionPreferences? prefs)
    {
        // Starts from the engine defaults; each preference below replaces a default only when it
        // is present and in range.
        var options = new GitExecutionOptions();
        if (prefs is null)
            return options;

        // The reader count must be at least 1 and each timeout strictly positive; a stored 0 or a
        // negative value is treated like null. For example, LockAcquireTimeoutSeconds 30 becomes a
        // 30-second TimeSpan, while 0 keeps the default.
        if (prefs.MaxConcurrentReaders is { } readers && readers >= 1)
            options.MaxConcurrentReaders = readers;
        if (prefs.LockAcquireTimeoutSeconds is { } lockTimeout && lockTimeout > 0)
            options.LockAcquireTimeout = TimeSpan.FromSeconds(lockTimeout);
        if (prefs.QuickReadTimeoutSeconds is { } quick && quick > 0)
            options.QuickReadTimeout = TimeSpan.FromSeconds(quick);
        if (prefs.StandardReadTimeoutSeconds is { } std && std > 0)
            options.StandardReadTimeout = TimeSpan.FromSeconds(std);
        if (prefs.NetworkTimeoutSeconds is { } net && net > 0)
            options.NetworkTimeout = TimeSpan.FromSeconds(net);
        if (prefs.StandardWriteTimeoutSeconds is { } write && write > 0)
            options.StandardWriteTimeout = TimeSpan.FromSeconds(write);

        return options;
    }

    /// <summary>
    /// The outer try means an exception from any unguarded step (basket load, file-change start,
    /// directory creation, schema cache or repository Initialize) skips every later step and is
    /// only logged. The schema load, the TFS branch, the Git branch and the branch loading each
    /// have their own catch, so each of them fails alone.
    /// </summary>
    public async Task Initialize()
    {
        try
        {
            _logger.LogInformation("Loading basket from disk...");
            // Basket loading and file-change watching run before the workspace check, so they
            // happen even when no workspace is open.
            _basketService.LoadBasket();

            _workspaceFileChangeService.Start();

            var workspace = _workspaceService.Current;
            if (workspace != null)
            {
                var appDataDir = workspace.ApplicationDataDirectory;
                if (!string.IsNullOrWhiteSpace(appDataDir))
                {
                    // The directory is created before the schema cache and repository are pointed
                    // at it, so on a first run both have somewhere to write.
                    if (!Directory.Exists(appDataDir))
                    {
                        Directory.CreateDirectory(appDataDir);
                        _logger.LogInformation("Created application data directory at {Directory}", appDataDir);
                    }

                    // Initialize the unified table schema cache service
                    _tableSchemaCacheService.Initialize(appDataDir);
                    _logger.LogInformation("Initialized table schema cache service with directory: {Directory}", appDataDir);

                    // Load cached schemas from disk
                    try
                    {
                        // Loading runs after the cache has been given its directory. A count of 0
                        // logs nothing, and a failure is only a warning, so the repository and
                        // version control still start.
                        var loadedCount = await _tableSchemaCacheService.LoadAllFromDiskAsync();
                        if (loadedCount > 0)
                        {
                            _logger.LogInformation("Loaded {Count} cached table schemas from disk", loadedCount);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to load table schema cache from disk");
                    }

                    // Initialize ILiteDbService with Workspace.db using retained Workspace data
                    var databasePath = Path.Combine(appDataDir, "Workspace.db");
                    // For example, appDataDir "/data/ws" gives "/data/ws/Workspace.db". Unlike the
                    // schema load, this call has no own catch, so if it throws, the outer catch
                    // skips version control setup entirely.
                    _repositoryService.Initialize(databasePath);
                    _logger.LogInformation("Initialized repository service with database at {DatabasePath}", databasePath);

                    // Initialize version control session if workspace has a project directory
                    var projectDir = workspace.ProjectDirectory?.FullName;
                    // ProjectDirectory may be null; the null-conditional turns that into a null
                    // path, which takes the warning branch below.
                    if (!string.IsNullOrEmpty(projectDir))
                    {
                        // Both marker folders are computed up front; when both exist, TFS wins
                        // because it is tested first.
                        var gitDir = Path.Combine(projectDir, ".git");
                        var tfsDir = Path.Combine(projectDir, "$tf");

                        // Check for TFS workspace first
                        if (Directory.Exists(tfsDir))
                        {
                            _logger.LogInformation("TFS workspace detected at {TfsDirectory}", tfsDir);

                            try
                            {
                                // Get TFS connection from loaded Connections.json model
                                AzureActivityConnectionSettings? tfsConnection;

                                // Either level of the connections model may be null. The first
                                // connection marked Tfs is used and any further ones are ignored.
                                var tfsVersionControlConnection = _versionControlSessionService.VersionControlConnections?.Connections?
                                    .FirstOrDefault(c => c.VersionControlSystem == VersionControlSystem.Tfs);

                                // A TFS entry without a connection string counts as absent and
                                // takes the activity-settings fallback below.
                                if (tfsVersionControlConnection is not null
                                    && !string.IsNullOrEmpty(tfsVersionControlConnection.ConnectionString))
                                {
                                    var parsed = ParseTfsConnectionString(tfsVersionControlConnection.ConnectionString);
                                    // Missing keys leave serverUrl, collection or authStr null,
                                    // and those nulls pass straight into the settings object built
                                    // below.
                                    parsed.TryGetValue("ServerUrl", out var serverUrl);
                                    parsed.TryGetValue("CollectionName", out var collection);
                                    parsed.TryGetValue("Authentication", out var authStr);

                                    // AzureManagedIdentity applies when the Authentication key is
                                    // missing or empty; otherwise the value is parsed by name into
                                    // the Authentication enum.
                                    var authentication = Authentication.AzureManagedIdentity;
                                    if (!string.IsNullOrEmpty(authStr))
                                        Enum.TryParse(authStr, out authentication);

                                    // The first Azure activity connection supplies any credential
                                    // the TFS entry leaves empty. The as-cast yields null when no
                                    // such entry exists or when it is not an
                                    // AzureActivityConnectionSettings.
                                    var azureConnection = _activityService.Settings.ActivityConnectionSettings
                                        .FirstOrDefault(s => s.ActivityVendor == ActivityVendor.Azure) as AzureActivityConnectionSettings;

                                    // TenantId, ClientId and PersonalAccessToken are each chosen
                                    // separately. A non-empty value on the TFS entry is converted
                                    // with ToSecureString; otherwise the Azure activity value is
                                    // reused, which is null when there is no Azure entry. So a TFS
                                    // entry holding only a token still picks up tenant and client
                                    // from the activity settings.
                                    tfsConnection = new AzureActivityConnectionSettings
                                    {
                                        ServerUrl = serverUrl,
                                        CollectionName = collection,
                                        Authentication = authentication,
                                        TenantId = string.IsNullOrEmpty(tfsVersionControlConnection.TenantId)
                                            ? azureConnection?.TenantId
                                            : tfsVersionControlConnection.TenantId.ToSecureString(),
                                        ClientId = string.IsNullOrEmpty(tfsVersionControlConnection.ClientId)
                                            ? azureConnection?.ClientId
                                            : tfsVersionControlConnection.ClientId.ToSecureString(),
                                        PersonalAccessToken = string.IsNullOrEmpty(tfsVersionControlConnection.PersonalAccessToken)
                                            ? azureConnection?.PersonalAccessToken
                                            : tfsVersionControlConnection.PersonalAccessToken.ToSecureString()
                                    };

                                    // Only the URL, the collection and the auth mode are logged;
                                    // the credentials are not.
                                    _logger.LogInformation("Using version control connection: ServerUrl={ServerUrl}, Collection={Collection}, Auth={Auth}",
                                        serverUrl, collection, authentication);
                                }
                                else
                                {
                                    // Fall back to Azure activity connection settings
                                    _logger.LogWarning("No TFS version control connection found, falling back to activity settings");
                                    // Here the Azure activity settings object is used as is, with
                                    // its own server URL and credentials; it is null when none is
                                    // configured.
                                    tfsConnection = _activityService.Settings.ActivityConnectionSettings
                                        .FirstOrDefault(s => s.ActivityVendor == ActivityVendor.Azure) as AzureActivityConnectionSettings;
                                }

                                if (tfsConnection is not null)
                                {
                                    _logger.LogInformation("Creating TFS session with connection settings");
                                    // The session is built from the resolved settings, the project
                                    // directory and the event aggregator, and is not usable until
                                    // InitializeConnection has run.
                                    var tfsSession = new AzureVersionControlSession(tfsConnection, projectDir, _eventAggregatorService);

                                    // CancellationToken.None means the connection attempt can't be
                                    // cancelled from here, so Initialize waits as long as
                                    // connecting takes.
                                    await tfsSession.InitializeConnection(CancellationToken.None);

                                    // The session goes onto the shared model only when valid;
                                    // otherwise CurrentVersionControlSession is left as it was.
                                    if (tfsSession.IsValid)
                                    {
                                        _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession = tfsSession;
                                        _logger.LogInformation("TFS version control session initialized for workspace at {ProjectDirectory}", projectDir);
                                    }
                                    else
                                    {
                                        _logger.LogWarning("TFS workspace found but validation failed");
                                    }
                                }
                                else
                                {
                                    _logger.LogWarning("TFS workspace detected but no connection settings found. Please configure a TFS version control connection.");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception from parsing, session construction or connecting
                                // lands here. It leaves the current session unset, and since TFS
                                // and Git are exclusive branches, nothing further runs.
                                _logger.LogError(ex, "Failed to initialize TFS version control session");
                            }
                        }
                        else if (Directory.Exists(gitDir))
                        {
                            _logger.LogInformation("Git repository detected at {GitDirectory}", gitDir);

                            try
                            {
                                // Stand up the runtime Git session. UseSystemGit + Execution come
                                // from the Git preferences. The factory form reads the activity
                                // session at call time instead of construction so that a sign-in
                                // or sign-out is picked up without rebuilding the session.
                                var useSystemGit = _preferencesService.Preferences.Git.UseSystemGit;
                                // Any missing or out-of-range Git execution preference falls back
                                // to the engine default through BuildGitExecutionOptions.
                                var executionOptions = BuildGitExecutionOptions(_preferencesService.Preferences.Git.Execution);
                                var gitSession = new GitVersionControlSession(
                                    _eventAggregatorService,
                                    () => _activityService.ActivitySession,
                                    projectDir,
                                    useSystemGit,
                                    executionOptions);

                                // Validation sets IsValid, and only a valid session reaches the
                                // model.
                                await gitSession.Validate();

                                if (gitSession.IsValid)
                                {
                                    _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession = gitSession;
                                    _logger.LogInformation("Git version control session initialized for workspace at {ProjectDirectory}", projectDir);

                                    // Load branches into the model so the VC panel Local/Remote tabs
                                    // appear populated on app startup.
                                    try
                                    {
                                        // Branches are loaded only after the session is stored. A
                                        // failure here keeps the session in place and leaves the
                                        // branch lists as they were when the exception hit.
                                        var allBranches = await gitSession.GetBranches(true, true);

                                        // Both lists are cleared before filling, so a repeated run
                                        // does not duplicate entries. Each branch goes to exactly
                                        // one list according to IsRemote.
                                        _versionControlSessionService.VersionControlSessionModel.VersionControlSessionLocalBranches.Clear();
                                        _versionControlSessionService.VersionControlSessionModel.VersionControlSessionRemoteBranches.Clear();

                                        foreach (var branch in allBranches)
                                        {
                                            if (branch.IsRemote)
                                                _versionControlSessionService.VersionControlSessionModel.VersionControlSessionRemoteBranches.Add(branch);
                                            else
                                                _versionControlSessionService.VersionControlSessionModel.VersionControlSessionLocalBranches.Add(branch);
                                        }

                                        _logger.LogInformation("Loaded {Count} branches (Local: {Local}, Remote: {Remote})",
                                            allBranches.Count,
                                            _versionControlSessionService.VersionControlSessionModel.VersionControlSessionLocalBranches.Count,
                                            _versionControlSessionService.VersionControlSessionModel.VersionControlSessionRemoteBranches.Count);
                                    }
                                    catch (Exception branchEx)
                                    {
                                        _logger.LogWarning(branchEx, "Failed to load Git branches during initialization");
                                    }

                                    // Kick off an opportunistic background fetch so the remote-tracking refs
                                    // are up to date soon after startup.
                                    //
                                    // 2 s startup delay keeps it out of the hot initialization path; the hard
                                    // 90 s cap stops it hanging if something is wrong with the remote.
                                    if (_preferencesService.Preferences.Git.AutoFetchOnLoad)
                                    {
                                        // Capture the live session so we can check the model still holds
                                        // it when the fetch returns.
                                        var sessionRef = gitSession;
                                        // The task is discarded rather than awaited, so Initialize
                                        // returns without waiting for the fetch. The two catch
                                        // blocks inside keep any failure from escaping as an
                                        // unobserved task exception.
                                        _ = System.Threading.Tasks.Task.Run(async () =>
                                        {
                                            try
                                            {
                                                // The delay, fetch and event publishing all run on a
                                                // thread-pool thread; the state event below is
                                                // published on a background thread with true.
                                                await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                                                // The 90-second countdown starts here, after the
                                                // delay, and the token source is disposed when the
                                                // lambda exits.
                                                using var fetchCts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(90));
                                                _logger.LogInformation("AutoFetchOnLoad: starting background fetch (90s cap)");
                                                await sessionRef.Fetch(fetchCts.Token).ConfigureAwait(false);
                                                _logger.LogInformation("AutoFetchOnLoad: background fetch completed");

                                                // Only ping the model if this session is still current.
                                                if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession == sessionRef)
                                                    _eventAggregatorService.PublishOnBackgroundThread(new VersionControlStateEvent(true));
                                            }
                                            catch (System.OperationCanceledException)
                                            {
                                                // Expiry of the 90-second token surfaces as
                                                // OperationCanceledException and is logged apart
                                                // from other errors; no state event is published in
                                                // either catch.
                                                _logger.LogWarning("AutoFetchOnLoad: fetch cancelled or hit the 90s cap (likely auth prompt or unreachable remote)");
                                            }
                                            catch (System.Exception ex)
                                            {
                                                _logger.LogWarning(ex, "AutoFetchOnLoad: background fetch failed (no remote, network, or auth issue)");
                                            }
                                        });
                                    }
                                }
                                else
                                {
                                    _logger.LogWarning("Git repository found but validation failed");
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Failed to initialize Git version control session");
                            }
                        }
                        else
                        {
                            // Reached when neither "$tf" nor ".git" exists; no session is created,
                            // and the model keeps whatever it already held.
                            _logger.LogInformation("No Git repository found at {ProjectDirectory}", projectDir);
                        }
                    }
                    else
                    {
                        _logger.LogWarning("Workspace ProjectDirectory is not set, skipping version control initialization");
                    }
                }
                else
                {
                    _logger.LogWarning("ApplicationDataDirectory is null or empty, repository service not initialized");
                }
            }
            else
            {
                _logger.LogWarning("Workspace is null, repository service not initialized");
            }
        }
        catch (Exception ex)
        {
            // Catches anything the inner blocks do not, so Initialize always completes normally;
            // the message names the repository service even when another step failed.
            _logger.LogError(ex, "Failed to initialize repository service");
        }
    }
}
