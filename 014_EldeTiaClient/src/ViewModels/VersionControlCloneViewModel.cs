/*
 * Drives a dialog that puts a remote repository into a local folder, either by cloning a Git URL
 * at a chosen branch or by creating a TFVC workspace for a chosen server path and downloading its
 * files. The constructor restores the TFS fields from the first stored TeamFoundation connection
 * and the Git URL from the current session, then builds commands; the clone command is enabled
 * only when the folder and the inputs for the selected system are filled and no busy operation
 * runs. OnCloneExecute checks the folder, dispatches to CloneGitAsync or CreateTfvcWorkspaceAsync,
 * and closes the dialog only after one of them has set ResultWorkspacePath and DialogResult to OK.
 * Git calls that fail with an SSH host-key error go through ValidateKnownHostsAsync and are
 * retried once. All progress and error text for the view goes to StatusMessage.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Exceptions;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.Git;
using EldeTia.VersionControl.Interfaces;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System.Reactive;
using EldeTia.Azure;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;

namespace EldeTia.Client.ViewModels;

public class VersionControlCloneViewModel : ViewModelBase
{
    private readonly ILogger _logger;
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly EldeTia.Common.Services.Interfaces.IEventAggregatorService _eventAggregatorService;
    private readonly IPreferencesService _preferencesService;

    /// <summary>
    /// Decides which rule of the clone validation applies and drives the computed IsGit and IsTfs
    /// flags.
    /// </summary>
    private VersionControlSystem _selectedVersionControlSystem;
    private string _localDirectory = string.Empty;
    private string _statusMessage = string.Empty;

    // Git properties
    private string _gitUrl = string.Empty;
    /// <summary>
    /// The same collection instance is cleared and refilled by LoadGitBranchesAsync rather than
    /// replaced, so views bound to it see each change.
    /// </summary>
    private ObservableCollection<string> _gitBranches = [];
    private string? _selectedGitBranch;
    private bool _isLoadingBranches;

    // TFS Connection properties
    private string _tfsServerUrl = string.Empty;
    private string _tfsCollectionName = string.Empty;
    /// <summary>
    /// Starts as Password in the constructor and may be overwritten by the value parsed from the
    /// stored connection string.
    /// </summary>
    private Authentication _tfsAuthentication;
    private string _tfsTenantId = string.Empty;
    private string _tfsClientId = string.Empty;
    private string _tfsPersonalAccessToken = string.Empty;
    private string? _selectedTfsServerPath;
    private bool _isBrowsingServer;

    public List<VersionControlSystem> VersionControlSystems { get; }

    public VersionControlSystem SelectedVersionControlSystem
    {
        get => _selectedVersionControlSystem;
        set => this.RaiseAndSetIfChanged(ref _selectedVersionControlSystem, value);
    }

    public string LocalDirectory
    {
        get => _localDirectory;
        set => this.RaiseAndSetIfChanged(ref _localDirectory, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    /// <summary>
    /// IsGit and IsTfs have no backing field, so the constructor's subscription on
    /// SelectedVersionControlSystem raises their change notifications by hand.
    /// </summary>
    public bool IsGit => SelectedVersionControlSystem == VersionControlSystem.Git;

    public bool IsTfs => SelectedVersionControlSystem == VersionControlSystem.TeamFoundation;

    #region Git Properties

    public string GitUrl
    {
        get => _gitUrl;
        set => this.RaiseAndSetIfChanged(ref _gitUrl, value);
    }

    public ObservableCollection<string> GitBranches
    {
        get => _gitBranches;
        set => this.RaiseAndSetIfChanged(ref _gitBranches, value);
    }

    public string? SelectedGitBranch
    {
        get => _selectedGitBranch;
        set => this.RaiseAndSetIfChanged(ref _selectedGitBranch, value);
    }

    public bool IsLoadingBranches
    {
        get => _isLoadingBranches;
        set => this.RaiseAndSetIfChanged(ref _isLoadingBranches, value);
    }

    #endregion

    #region TFS Properties

    public string TfsServerUrl
    {
        get => _tfsServerUrl;
        set => this.RaiseAndSetIfChanged(ref _tfsServerUrl, value);
    }

    public string TfsCollectionName
    {
        get => _tfsCollectionName;
        set => this.RaiseAndSetIfChanged(ref _tfsCollectionName, value);
    }

    public Authentication TfsAuthentication
    {
        get => _tfsAuthentication;
        set => this.RaiseAndSetIfChanged(ref _tfsAuthentication, value);
    }

    /// <summary>
    /// Fixed set of authentication choices offered for the TFS connection, in display order.
    /// </summary>
    public List<Authentication> AuthenticationList { get; } =
    [
        Authentication.Password,
        Authentication.AzureInteractive,
        Authentication.AzureServicePrincipal,
        Authentication.PersonalAccessToken
    ];

    public string TfsTenantId
    {
        get => _tfsTenantId;
        set => this.RaiseAndSetIfChanged(ref _tfsTenantId, value);
    }

    public string TfsClientId
    {
        get => _tfsClientId;
        set => this.RaiseAndSetIfChanged(ref _tfsClientId, value);
    }

    public string TfsPersonalAccessToken
    {
        get => _tfsPersonalAccessToken;
        set => this.RaiseAndSetIfChanged(ref _tfsPersonalAccessToken, value);
    }

    /// <summary>
    /// The selected server path for TFVC workspace mapping (e.g. $/MyProject)
    /// </summary>
    public string? SelectedTfsServerPath
    {
        // Filled by BrowseTfsServerPathAsync from the picker; a non-blank value is the only
        // TFS-specific condition for enabling CloneCommand.
        get => _selectedTfsServerPath;
        set => this.RaiseAndSetIfChanged(ref _selectedTfsServerPath, value);
    }

    public bool IsBrowsingServer
    {
        get => _isBrowsingServer;
        set => this.RaiseAndSetIfChanged(ref _isBrowsingServer, value);
    }

    #endregion

    /// <summary>
    /// The resulting workspace path after clone/download. Set before closing with DialogResult.OK.
    /// </summary>
    public string? ResultWorkspacePath { get; private set; }

    /// <summary>
    /// Keeps its default until CloneGitAsync or CreateTfvcWorkspaceAsync set OK, or OnCancelExecute
    /// sets Cancel; OnCloneExecute closes the dialog only when it reads OK.
    /// </summary>
    public DialogResult DialogResult { get; private set; }

    public ReactiveCommand<Unit, Unit> CloneCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> BrowseLocalPathCommand { get; }
    public ReactiveCommand<Unit, Unit> BrowseTfsServerPathCommand { get; }
    public ReactiveCommand<Unit, Unit> LoadGitBranchesCommand { get; }

    public VersionControlCloneViewModel(
        IVersionControlSessionService versionControlSessionService,
        IEventAggregatorService eventAggregatorService,
        IPreferencesService preferencesService)
    {
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        ArgumentNullException.ThrowIfNull(preferencesService);
        _versionControlSessionService = versionControlSessionService;
        _eventAggregatorService = eventAggregatorService;
        _preferencesService = preferencesService;
        _logger = LogManager.GetCurrentClassLogger();
        Title = "Clone Repository";

        // Git is the initial selection, so the Git branch of the clone validation applies until
        // the user switches.
        VersionControlSystems = _versionControlSessionService.VersionControlSystems;
        SelectedVersionControlSystem = VersionControlSystem.Git;
        TfsAuthentication = Authentication.Password;

        // Fires once at subscription and again on every change of the selected system, keeping
        // both derived flags in step.
        this.WhenAnyValue(x => x.SelectedVersionControlSystem).Subscribe(_ =>
        {
            this.RaisePropertyChanged(nameof(IsGit));
            this.RaisePropertyChanged(nameof(IsTfs));
        });

        // Initialize TFS connection fields from last used connection
        VersionControlConnection? lastTfsConn = _versionControlSessionService.VersionControlConnections?.Connections
            ?.Find(c => c.VersionControlSystem == VersionControlSystem.TeamFoundation);
        // Only the first TeamFoundation entry is used, and nothing is restored when its connection
        // string is empty.
        if (lastTfsConn != null && !string.IsNullOrEmpty(lastTfsConn.ConnectionString))
        {
            // For a stored string like
            // "System=TFS~ServerUrl=S~CollectionName=C~Authentication=Password~" this yields keys
            // System, ServerUrl, CollectionName and Authentication; missing keys leave the
            // matching output null.
            Dictionary<string, string> kvps = ParseConnectionString(lastTfsConn.ConnectionString);
            kvps.TryGetValue("ServerUrl", out string? serverUrl);
            kvps.TryGetValue("CollectionName", out string? collectionName);
            kvps.TryGetValue("Authentication", out string? authValue);

            TfsServerUrl = serverUrl ?? string.Empty;
            TfsCollectionName = collectionName ?? string.Empty;
            // Text that does not parse as an Authentication value leaves the Password default in
            // place.
            if (!string.IsNullOrEmpty(authValue) && Enum.TryParse<Authentication>(authValue, out Authentication auth))
            {
                TfsAuthentication = auth;
            }

            // Empty stored values never overwrite the fields, which stay at their empty defaults.
            if (!string.IsNullOrEmpty(lastTfsConn.TenantId)) TfsTenantId = lastTfsConn.TenantId;
            if (!string.IsNullOrEmpty(lastTfsConn.ClientId)) TfsClientId = lastTfsConn.ClientId;
            if (!string.IsNullOrEmpty(lastTfsConn.PersonalAccessToken)) TfsPersonalAccessToken = lastTfsConn.PersonalAccessToken;
        }

        // Pre-fill GitUrl from last used Git connection
        if (_versionControlSessionService.CurrentVersionControlSession is GitBaseSession lastGitSession)
        {
            // The URL is pre-filled only when the current session is a Git-based session;
            // otherwise GitUrl stays empty.
            GitUrl = lastGitSession.GitUrl ?? string.Empty;
        }

        // Validation for Clone based on VCS type
        IObservable<bool> canClone = this.WhenAnyValue(
            x => x.SelectedVersionControlSystem,
            x => x.LocalDirectory,
            x => x.SelectedGitBranch,
            x => x.SelectedTfsServerPath,
            x => x.GitUrl,
            x => x.IsBusy,
            (vcs, localDir, gitBranch, tfsPath, gitUrl, busy) =>
                !busy && !string.IsNullOrWhiteSpace(localDir) && vcs switch
                {
                    VersionControlSystem.Git => !string.IsNullOrWhiteSpace(gitUrl) && !string.IsNullOrWhiteSpace(gitBranch),
                    VersionControlSystem.TeamFoundation => !string.IsNullOrWhiteSpace(tfsPath),
                    _ => false
                });

        // The busy flag is part of canClone, so the command disables itself while a clone, or any
        // other operation using the busy state, is running.
        CloneCommand = ReactiveCommand.CreateFromTask(OnCloneExecute, canClone);
        CancelCommand = ReactiveCommand.CreateFromTask(OnCancelExecute);
        BrowseLocalPathCommand = ReactiveCommand.CreateFromTask(BrowseLocalPathAsync);
        BrowseTfsServerPathCommand = ReactiveCommand.CreateFromTask(BrowseTfsServerPathAsync);
        LoadGitBranchesCommand = ReactiveCommand.CreateFromTask(LoadGitBranchesAsync);
    }

    private async Task OnCloneExecute()
    {
        // The token returned here is threaded into both clone paths, and EndBusyOperation in the
        // finally block pairs with this call on every exit, including the early returns below.
        CancellationToken cancellationToken = BeginBusyOperation("Preparing clone...");
        StatusMessage = string.Empty;

        try
        {
            // Create the directory if missing, otherwise require it to be empty
            if (!Directory.Exists(LocalDirectory))
            {
                try
                {
                    // A failure to create the folder ends the attempt with a status message;
                    // DialogResult is not touched, so the dialog stays open.
                    Directory.CreateDirectory(LocalDirectory);
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Cannot create directory: {ex.Message}";
                    return;
                }
            }
            else if (Directory.GetFileSystemEntries(LocalDirectory).Length > 0)
            {
                // Any existing file or subdirectory blocks the clone, so a clone never mixes with
                // existing content.
                StatusMessage = "Local directory is not empty.";
                return;
            }

            // Systems other than Git and TeamFoundation do nothing here, leaving DialogResult
            // unset so the dialog does not close.
            if (SelectedVersionControlSystem == VersionControlSystem.Git)
            {
                await CloneGitAsync(cancellationToken);
            }
            else if (SelectedVersionControlSystem == VersionControlSystem.TeamFoundation)
            {
                await CreateTfvcWorkspaceAsync(cancellationToken);
            }

            // DialogResult is set to OK by CloneGitAsync and CreateTfvcWorkspaceAsync once they
            // succeed.
            if (DialogResult == DialogResult.OK)
            {
                // Close(true) is reached only after success; failures and cancellation keep the
                // dialog open with their message shown.
                await Close(true);
            }
        }
        catch (OperationCanceledException)
        {
            // Raised when the busy-operation token is cancelled during the clone or workspace
            // download.
            _logger.LogInformation("Clone cancelled by user");
            StatusMessage = "Clone cancelled.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Clone/workspace creation failed");
            // This also carries the "SSH host not trusted" messages thrown by the Git path, and
            // the URI error if the TFS server URL cannot be parsed.
            StatusMessage = ex.Message;
        }
        finally
        {
            EndBusyOperation();
        }
    }

    private async Task CloneGitAsync(CancellationToken cancellationToken)
    {
        StatusMessage = "Cloning repository...";

        // The user profile folder and the system-Git preference configure GitForWindows;
        // LoadGitBranchesFromRemoteAsync builds its instance the same way.
        string homeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        bool useSystemGit = _preferencesService.Preferences.Git.UseSystemGit;
        GitForWindows git = new GitForWindows(homeDirectory, useSystemGit);

        try
        {
            // SelectedGitBranch is non-blank here because canClone requires it. Progress lines
            // update StatusMessage while stderr lines are only logged. The filter below matches on
            // exception message text, so only the host-key failure is retried and any other error
            // propagates to OnCloneExecute.
            await git.Clone(GitUrl, LocalDirectory, SelectedGitBranch!, cancellationToken, msg => StatusMessage = msg, err => _logger.LogWarning("Git clone stderr: {Error}", err));
        }
        catch (EldeTiaException ex) when (ex.Message.Contains("Host key verification failed"))
        {
            // SSH host not in known_hosts — use shared dialog + known hosts service
            bool added = await ValidateKnownHostsAsync(GitUrl);
            if (!added)
            {
                // This is thrown as a EldeTiaException, not an OperationCanceledException. The
                // caller therefore shows this message rather than "Clone cancelled.".
                throw new EldeTiaException("Clone cancelled — SSH host not trusted.");
            }

            StatusMessage = "Retrying clone...";
            // A single retry after the host is trusted; a second failure of any kind propagates to
            // OnCloneExecute.
            await git.Clone(GitUrl, LocalDirectory, SelectedGitBranch!, cancellationToken, msg => StatusMessage = msg, err => _logger.LogWarning("Git clone stderr: {Error}", err));
        }

        // Reached only when a clone call returned without throwing; these two assignments are what
        // lets OnCloneExecute close the dialog.
        ResultWorkspacePath = LocalDirectory;
        DialogResult = DialogResult.OK;
    }

    private async Task CreateTfvcWorkspaceAsync(CancellationToken cancellationToken)
    {
        StatusMessage = "Creating TFVC workspace...";

        // Built from the current field values, with tenant, client and token converted to secure
        // strings.
        AzureActivityConnectionSettings settings = BuildTfsConnectionSettings();

        // The session is rooted at the chosen local folder and receives the event aggregator,
        // unlike the short-lived session used for browsing.
        TfsVersionControlSession session = new TfsVersionControlSession(settings, LocalDirectory, _eventAggregatorService);

        // Normalize URL: for dev.azure.com keep only the organization segment
        string normalized = settings.ServerUrl?.TrimEnd('/') ?? "";
        // For a dev.azure.com URL whose path is /org/project/, trimming gives /org/project, the
        // segments are org and project, and the result keeps only scheme, host and org. Other
        // hosts only lose trailing slashes, and an unparseable URL makes the Uri constructor
        // throw.
        if (normalized.Contains("dev.azure.com", StringComparison.OrdinalIgnoreCase))
        {
            Uri uri = new Uri(normalized);
            string[] segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length >= 1)
            {
                normalized = $"{uri.Scheme}://{uri.Host}/{segments[0]}";
            }
        }
        // The normalized URL is passed here, while the settings saved afterwards keep the URL
        // exactly as typed.
        TfsVersionControlSession.CreateWorkspaceResult result = await session.CreateWorkspaceAsync(
            normalized,
            SelectedTfsServerPath!,
            LocalDirectory,
            connectionNotebookId: null,
            cancellationToken);

        // Download failures do not abort: the settings are still saved and DialogResult still
        // becomes OK, so the dialog closes either way.
        if (result.NumFailures > 0)
        {
            StatusMessage = $"Workspace '{result.WorkspaceName}' created with {result.NumFailures} failures. {result.NumUpdated} files downloaded.";
        }
        else
        {
            StatusMessage = $"Workspace '{result.WorkspaceName}' created. {result.NumUpdated} files downloaded.";
        }

        // Save TFS connection settings
        SaveTfsConnectionSettings(settings);

        ResultWorkspacePath = LocalDirectory;
        DialogResult = DialogResult.OK;
    }

    private async Task LoadGitBranchesAsync()
    {
        // A blank URL returns silently without touching the status or the branch list.
        if (string.IsNullOrWhiteSpace(GitUrl)) return;

        try
        {
            IsLoadingBranches = true;
            StatusMessage = "Loading branches...";

            List<string> branches = await LoadGitBranchesFromRemoteAsync();

            GitBranches.Clear();
            foreach (string branch in branches)
            {
                GitBranches.Add(branch);
            }

            // An existing selection is kept even when it is not in the new list. For ["develop",
            // "Master"] no "main" is found and "Master" is chosen, as both matches ignore case.
            if (branches.Count > 0 && string.IsNullOrWhiteSpace(SelectedGitBranch))
            {
                // Prefer main, then master, otherwise first
                string? preferred = branches.Find(b => b.Equals("main", StringComparison.OrdinalIgnoreCase))
                                   ?? branches.Find(b => b.Equals("master", StringComparison.OrdinalIgnoreCase))
                                   ?? branches[0];
                SelectedGitBranch = preferred;
            }

            // With no branches this reports "0 branches found." and leaves SelectedGitBranch
            // unchanged.
            StatusMessage = $"{branches.Count} branches found.";
        }
        catch (Exception ex)
        {
            // Errors are reported in the status and not rethrown, so the command itself completes
            // normally.
            _logger.LogWarning(ex, "Failed to load Git branches");
            StatusMessage = $"Failed to load branches: {ex.Message}";
        }
        finally
        {
            IsLoadingBranches = false;
        }
    }

    private async Task<List<string>> LoadGitBranchesFromRemoteAsync()
    {
        string homeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        bool useSystemGit = _preferencesService.Preferences.Git.UseSystemGit;
        GitForWindows git = new GitForWindows(homeDirectory, useSystemGit);

        try
        {
            // No cancellation token is passed; a host-key failure gets the same
            // trust-then-retry-once handling as CloneGitAsync.
            return await git.GetRemoteBranches(GitUrl);
        }
        catch (EldeTiaException ex) when (ex.Message.Contains("Host key verification failed"))
        {
            bool added = await ValidateKnownHostsAsync(GitUrl);
            if (!added)
            {
                throw new EldeTiaException("Branch load cancelled — SSH host not trusted.");
            }
            StatusMessage = "Retrying branch load...";
            return await git.GetRemoteBranches(GitUrl);
        }
    }

    private async Task BrowseTfsServerPathAsync()
    {
        // Browsing needs a server URL; without one the command returns silently.
        if (string.IsNullOrWhiteSpace(TfsServerUrl)) return;

        try
        {
            IsBrowsingServer = true;
            StatusMessage = "Connecting to server...";

            AzureActivityConnectionSettings settings = BuildTfsConnectionSettings();

            // The folder argument falls back to the user profile when no local directory has been
            // chosen yet.
            TfsVersionControlSession session = new TfsVersionControlSession(settings, LocalDirectory.Length > 0 ? LocalDirectory : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

            using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // The 60-second limit cancels the listing; the resulting exception lands in the
            // general catch below and is reported as a browse failure.
            List<string> projects = await session.ListServerProjectsAsync(cts.Token);

            if (projects.Count == 0)
            {
                StatusMessage = "No projects found on the server.";
                return;
            }

            StatusMessage = string.Empty;

            // The picker is filled with the project list before it is shown.
            ServerPathPickerWindow picker = new ServerPathPickerWindow();
            picker.SetProjects(projects);
            Window? owner = Utils.WindowHelper.Instance.MainWindow;
            string? result;
            if (owner != null)
            {
                // Modal with the main window as owner; the returned string is the chosen server
                // path, or null when nothing was picked.
                result = await picker.ShowDialog<string?>(owner);
            }
            else
            {
                // Without a main window the picker is shown non-modally and its choice is never
                // read, so the selected path stays as it was.
                picker.Show();
                result = null;
            }

            // A blank result keeps the previously selected server path and status.
            if (!string.IsNullOrWhiteSpace(result))
            {
                SelectedTfsServerPath = result;
                StatusMessage = $"Selected: {result}";
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to browse TFS server projects");
            StatusMessage = $"Failed to browse server: {ex.Message}";
        }
        finally
        {
            IsBrowsingServer = false;
        }
    }

    private async Task BrowseLocalPathAsync()
    {
        try
        {
            // Without a main window there is no storage provider to ask, so nothing happens.
            Window? window = Utils.WindowHelper.Instance.MainWindow;
            if (window == null)
            {
                return;
            }

            IStorageProvider storageProvider = window.StorageProvider;

            FolderPickerOpenOptions options = new FolderPickerOpenOptions()
            {
                Title = "Select Local Directory",
                AllowMultiple = false
            };

            System.Collections.Generic.IReadOnlyList<IStorageFolder> folders = await storageProvider.OpenFolderPickerAsync(options);
            if (folders.Count > 0)
            {
                // Only the first folder is taken, and Path.LocalPath turns the storage URI into a
                // file system path.
                LocalDirectory = folders[0].Path.LocalPath;
            }
        }
        catch (Exception ex)
        {
            // Picker errors are only logged; LocalDirectory and the status stay unchanged.
            _logger.LogWarning(ex, "Failed to browse for local path");
        }
    }

    private async Task OnCancelExecute()
    {
        // Cancel is set before closing so callers reading DialogResult after the dialog ends see
        // it.
        DialogResult = DialogResult.Cancel;
        await Close(true);
    }

    /// <summary>
    /// Validate that an SSH URL's host is in known_hosts, asking the user to trust it if it is not.
    /// Returns true if the host is trusted and (if needed) successfully added; false if the user
    /// cancelled or an error occurred.
    /// </summary>
    private async Task<bool> ValidateKnownHostsAsync(string url)
    {
        try
        {
            bool useSystemGit = _preferencesService.Preferences.Git.UseSystemGit;
            // Uses the same system-Git preference as the Git calls, so the known-hosts check
            // matches the Git installation in use.
            KnownHosts knownHosts = new KnownHosts(useSystemGit);
            (bool exists, string hostName) = await knownHosts.GetKnownHost(url);

            if (exists)
            {
                return true;
            }

            SshHostVerificationDialog dialog = new SshHostVerificationDialog(hostName);
            Window? owner = Utils.WindowHelper.Instance.MainWindow;
            // A missing main window counts as a refusal, and the && skips showing the dialog at
            // all in that case.
            bool userConfirmed = owner != null && await dialog.ShowDialog<bool>(owner);
            if (!userConfirmed)
            {
                return false;
            }

            StatusMessage = $"Adding {hostName} to known hosts...";
            // On a failed add the status explains it, but callers then throw their own "not
            // trusted" exception, whose message replaces this status.
            if (!await knownHosts.AddKnownHost(url))
            {
                StatusMessage = $"Failed to add {hostName} to known hosts.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any error during lookup, dialog or add is logged and reported as not trusted, so
            // callers never retry after an error here.
            _logger.LogError(ex, "SSH host verification failed for {Url}", url);
            StatusMessage = $"SSH host verification error: {ex.Message}";
            return false;
        }
    }

    #region Helper Methods

    private AzureActivityConnectionSettings BuildTfsConnectionSettings()
    {
        // A new settings object is built on each call, so browsing and cloning each read the field
        // values current at that moment.
        return new AzureActivityConnectionSettings()
        {
            ServerUrl = TfsServerUrl,
            CollectionName = TfsCollectionName,
            Authentication = TfsAuthentication,
            TenantId = TfsTenantId.ToSecureString(),
            ClientId = TfsClientId.ToSecureString(),
            PersonalAccessToken = TfsPersonalAccessToken.ToSecureString()
        };
    }

    private void SaveTfsConnectionSettings(AzureActivityConnectionSettings settings)
    {
        try
        {
            VersionControlConnections vcConnections = _versionControlSessionService.VersionControlConnections;
            // Only server URL, collection name and authentication go into the string, with a
            // trailing '~' that ParseConnectionString skips as an empty piece; tenant, client and
            // token are stored as separate properties below.
            string newConnectionString = $"System=TFS~ServerUrl={settings.ServerUrl}~CollectionName={settings.CollectionName}~Authentication={settings.Authentication}~";

            // The first TeamFoundation entry is overwritten in place rather than a second one
            // added, which matches how the constructor reads back the first entry.
            VersionControlConnection? existingConnection = vcConnections.Connections.Find(c => c.VersionControlSystem == VersionControlSystem.TeamFoundation);
            if (existingConnection != null)
            {
                existingConnection.ConnectionString = newConnectionString;
                existingConnection.LastUsed = DateTime.UtcNow;
            }
            else
            {
                existingConnection = new VersionControlConnection
                {
                    Id = SecurityUtils.CalculateMD5Hash(newConnectionString.ToLowerInvariant()),
                    VersionControlSystem = VersionControlSystem.TeamFoundation,
                    ConnectionString = newConnectionString,
                    LastUsed = DateTime.UtcNow
                };
                vcConnections.Connections.Add(existingConnection);
            }

            // The updated or new entry becomes the last-used connection before the changes are
            // handed to the session service.
            vcConnections.LastUsedConnectionId = existingConnection.Id;
            existingConnection.TenantId = TfsTenantId;
            existingConnection.ClientId = TfsClientId;
            existingConnection.PersonalAccessToken = TfsPersonalAccessToken;

            _versionControlSessionService.SaveVersionControlPropertiesAsync();
        }
        catch (Exception ex)
        {
            // Save errors are logged as warnings and swallowed, leaving the clone result intact.
            _logger.LogWarning(ex, "Failed to save TFS connection settings after clone");
        }
    }

    private static Dictionary<string, string> ParseConnectionString(string connectionString)
    {
        // Keys ignore case, so "serverurl" and "ServerUrl" find the same entry.
        Dictionary<string, string> kvps = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(connectionString)) return kvps;

        foreach (string pair in connectionString.Split('~', StringSplitOptions.None))
        {
            if (string.IsNullOrWhiteSpace(pair)) continue;
            int idx = pair.IndexOf('=');
            // Only the first '=' splits a piece, so "A=b=c" gives key A and value "b=c". Pieces
            // with an empty key, such as "=x", or an empty value, such as "ServerUrl=", are
            // skipped, and a repeated key keeps its last value.
            if (idx > 0 && idx < pair.Length - 1)
            {
                kvps[pair.Substring(0, idx)] = pair.Substring(idx + 1);
            }
        }

        return kvps;
    }

    #endregion
}
